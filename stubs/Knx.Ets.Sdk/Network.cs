// Stand-in for the host's SDK (Knx.Ets.Sdk.Network) and for the device on the bus: only what
// the plug-in calls, written from its calls. Writes land in the Device's Data memory.
using System;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk.Network
{
    public enum ResourceAddressSpace
    {
        Data
    }

    public enum WriteOptions
    {
        Verify
    }

    public class DeviceManagement : IDisposable
    {
        private readonly Device device;
        private bool connected;

        internal DeviceManagement(Device device)
        {
            this.device = device;
        }

        public void Connect()
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        /// <summary>
        /// Stores the bytes at the address of the device's Data memory. Throws when not connected
        /// or when the bytes do not fit in that memory.
        /// </summary>
        public void WriteMemory(ResourceAddressSpace space, int address, byte[] data, object context, WriteOptions options)
        {
            if (!connected)
                throw new InvalidOperationException("Device is not connected.");
            if (address < 0 || address + data.Length > device.DataMemory.Length)
                throw new ArgumentOutOfRangeException(nameof(address), "Address is outside the device's Data memory.");
            Array.Copy(data, 0, device.DataMemory, address, data.Length);
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
