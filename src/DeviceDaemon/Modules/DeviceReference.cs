/*
 * Gives each opened device a new GUID string Id, which the daemon uses as its lookup key.
 */
using System;

namespace DeviceDaemon.Modules
{
    public class DeviceReference
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public IControlDevice Device { get; }

        public DeviceReference(IControlDevice device)
        {
            Device = device;
        }
    }
}
