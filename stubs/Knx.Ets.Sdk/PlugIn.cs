// Stand-in for the host's SDK (Knx.Ets.Sdk.PlugIn): only what the plug-in calls, written from
// its calls. The host program itself is not rebuilt; stubs/Host plays its part.
using System;
using System.Windows;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk.PlugIn
{
    public enum UiPlugInCapabilities
    {
        GeneralProperties
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UiPlugInInfoAttribute : Attribute
    {
        public UiPlugInInfoAttribute(UiPlugInCapabilities capabilities)
        {
        }
    }

    public abstract class UiParameterPluginBase
    {
        protected UiParameterPluginBase(Device device, object context)
        {
            Device = device;
        }

        public Device Device { get; }

        protected abstract Window CreatePluginWindow();

        /// <summary>
        /// Opens the plug-in's window modally, as the host does.
        /// </summary>
        public bool? ShowPluginWindow()
        {
            return CreatePluginWindow().ShowDialog();
        }

        /// <summary>
        /// The plug-in passes false; this stand-in has no use for the flag.
        /// </summary>
        public DeviceManagement CreateDeviceManagement(bool option)
        {
            return new DeviceManagement(Device);
        }
    }
}
