/*
 * Defines the JSON shapes for incoming command messages and outgoing responses, plus a parser that
 * turns typed command parameters into plain CLR values. ParseParameter dispatches on a parameter's
 * type tag and hands nested objects and arrays to ParseDictionary and ParseList, which recurse
 * into each other. Dictionary entries get their CLR type from the JSON value kind, whereas list
 * items must each be a wrapper carrying their own "type" and "value".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaemonDevice.Modules
{
    public class Message
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("data")]
        public CommandData Data { get; set; }
    }

    public class CommandData
    {
        [JsonPropertyName("name")]
        public string CommandName { get; set; }

        [JsonPropertyName("params")]
        public List<DataParameter> Params { get; set; }
    }

    public class DataParameter
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Kept as a raw JsonElement so the value is read only after Type says how to read it.
        /// </summary>
        [JsonPropertyName("value")]
        public JsonElement Value { get; set; }
    }

    public class Response
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Declared as object values, so each entry is serialized by its runtime type, e.g. a boxed
        /// uint becomes a JSON number.
        /// </summary>
        [JsonPropertyName("data")]
        public Dictionary<string, object> Data { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }
    }

    public static class ParameterParser
    {
        // Parse the data in the DataParameter.Value, and return the value with correct type.
        public static object ParseParameter(DataParameter param)
        {
            // ToLower makes the tag match regardless of case, so "INT" and "int" are treated
            // alike; a missing Type throws NullReferenceException.
            switch (param.Type.ToLower())
            {
                case "string":
                    // Each Get* call throws InvalidOperationException when the JSON kind does not
                    // match the tag, e.g. type "int" with value "5" given as a string.
                    return param.Value.GetString();
                case "int":
                    // A fractional number such as 3.5 throws FormatException here rather than
                    // being truncated.
                    return param.Value.GetInt32();
                case "float":
                    // The double is narrowed to float, so precision beyond float range is lost.
                    return (float)param.Value.GetDouble();
                case "bool":
                    return param.Value.GetBoolean();
                case "dict":
                    return ParseDictionary(param.Value);
                case "list":
                    return ParseList(param.Value);
                default:
                    throw new JsonException($"Unsupported parameter type: {param.Type}");
            }
        }

        private static Dictionary<string, object> ParseDictionary(JsonElement element)
        {
            var dictionary = new Dictionary<string, object>();

            // EnumerateObject throws if the element is not a JSON object; a repeated key is
            // written through the indexer, so the last value wins.
            foreach (var property in element.EnumerateObject())
            {
                switch (property.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        dictionary[property.Name] = property.Value.GetString();
                        break;
                    case JsonValueKind.Number:
                        dictionary[property.Name] = GetNumber(property.Value);
                        break;
                    case JsonValueKind.True:
                        dictionary[property.Name] = true;
                        break;
                    case JsonValueKind.False:
                        dictionary[property.Name] = false;
                        break;
                    case JsonValueKind.Object:
                        dictionary[property.Name] = ParseDictionary(property.Value);
                        break;
                    case JsonValueKind.Array:
                        dictionary[property.Name] = ParseList(property.Value);
                        break;
                    // JSON null (and Undefined) land here, so null values inside a dictionary are
                    // rejected.
                    default:
                        throw new JsonException($"Unsupported JSON value kind: {property.Value.ValueKind}");
                }
            }

            return dictionary;
        }
        
        // List format: [{"type": "string", "value": "this is a demo"}, {"type": "int", "value": 321}]
        private static List<object> ParseList(JsonElement element)
        {
            var list = new List<object>();

            foreach (var item in element.EnumerateArray())
            {
                // Each array item is turned back into text and deserialized as a DataParameter, so
                // every item needs its own "type" and "value" fields, matched case-sensitively by
                // the default options.
                DataParameter parameter = JsonSerializer.Deserialize<DataParameter>(item.ToString());
                // Unlike ParseParameter, the tag is compared as given, so "INT" falls through to
                // the exception.
                switch (parameter.Type)
                {
                    case "string":
                        list.Add(parameter.Value.GetString());
                        break;
                    case "int":
                        list.Add(parameter.Value.GetInt32());
                        break;
                    case "float":
                        list.Add((float)parameter.Value.GetDouble());
                        break;
                    case "bool":
                        list.Add(parameter.Value.GetBoolean());
                        break;
                    case "dict":
                        list.Add(ParseDictionary(parameter.Value));
                        break;
                    case "list":
                        list.Add(ParseList(parameter.Value));
                        break;
                    default:
                        throw new JsonException($"Unsupported parameter type: {parameter.Type}");
                }
            }

            return list;
        }

        // Helper function to get number with correct type
        private static object GetNumber(JsonElement element)
        {
            // Try to get integer first
            if (element.TryGetInt32(out int intValue))
            {
                // A JSON 5 comes back as a boxed int, so callers can get either int or double for
                // numeric entries.
                return intValue;
            }
            // If not integer, get double
            if (element.TryGetDouble(out double doubleValue))
            {
                // Numbers that are not Int32, e.g. 5.5 or 3000000000, come back as double.
                return doubleValue;
            }
            // Return raw text as backup
            return element.GetRawText();
        }
    }
}
