/*
 * Contract for disposable hardware wrappers that expose a type name and named commands.
 */
using System;
using System.Collections.Generic;

namespace WorkerDaemon.Modules
{
    public interface IControlDevice : IDisposable
    {
        string Type { get; }
        Dictionary<string, CommandDefinition> SupportedCommands { get; }
    }
}
