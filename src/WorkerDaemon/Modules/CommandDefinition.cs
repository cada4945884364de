/*
 * Pairs a command handler with the exact argument types it expects. ValidateParameters throws
 * ArgumentException on a count mismatch or on the first argument whose runtime type differs, so a
 * handler that runs after it can cast by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorkerDaemon.Modules
{
    public class CommandDefinition
    {
        public Func<List<object>, Dictionary<string, object>> Handler { get; }
        public List<Type> ParameterTypes { get; }

        public CommandDefinition(
            Func<List<object>, Dictionary<string, object>> handler,
            List<Type> parameterTypes)
        {
            Handler = handler;
            ParameterTypes = parameterTypes;
        }

        public void ValidateParameters(List<object> parameters)
        {
            if (parameters.Count != ParameterTypes.Count)
            {
                throw new ArgumentException(
                    $"Expected {ParameterTypes.Count} parameters, got {parameters.Count}"
                );
            }

            for (int i = 0; i < parameters.Count; i++)
            {
                // Exact type equality, not assignability: a double in a Single slot fails, and a
                // null argument throws NullReferenceException on GetType.
                if (parameters[i].GetType() != ParameterTypes[i])
                {
                    throw new ArgumentException(
                        $"Parameter {i} expected {ParameterTypes[i].Name}, " +
                        $"got {parameters[i].GetType().Name}"
                    );
                }
            }
        }
    }
}
