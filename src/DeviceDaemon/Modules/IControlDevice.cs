using System;
using System.Collections.Generic;

namespace DeviceDaemon.Modules
{
    /// <summary>
    /// Every device class implements this: a type label, a command table and disposal.
    /// </summary>
    public interface IControlDevice : IDisposable
    {
        string Type { get; }
        Dictionary<string, CommandDefinition> SupportedCommands { get; }
    }
}
