// Stand-in for the host program: it plays only the host's part. It makes a device, creates the
// plug-in, lets it read the device's compare data, opens its window, and afterwards prints the
// count and the records that a download wrote into the device's Data memory.
using System;
using System.Linq;
using System.Xml;
using DalmeRex;
using Knx.Ets.Sdk.Product;
using Knx.Ets.Sdk.Project;

namespace Host
{
    static class Program
    {
        private const string KnxNamespace = "urn:example:knx-project";

        [STAThread]
        static void Main()
        {
            XmlDocument deviceCompare = new XmlDocument();
            deviceCompare.LoadXml(
                "<DeviceCompare xmlns='" + KnxNamespace + "'>" +
                "<ExcludeMemory CodeSegment='M-0001_AS-0100' Offset='255' />" +
                "<ExcludeMemory CodeSegment='M-0001_AS-0100' Offset='256' />" +
                "</DeviceCompare>");

            XmlNamespaceManager resolver = new XmlNamespaceManager(deviceCompare.NameTable);
            resolver.AddNamespace("knx", KnxNamespace);

            Device device = new Device
            {
                Hardware2Program = new Hardware2Program
                {
                    ApplicationProgram = new ApplicationProgram { DeviceCompare = deviceCompare }
                },
                Root = new ProjectRoot { NamespaceResolver = resolver }
            };

            ParameterDialogPluginDemo plugin = new ParameterDialogPluginDemo(device, null);
            plugin.DeviceCompare();
            plugin.ShowPluginWindow();

            byte count = device.DataMemory[0xFF];
            Console.WriteLine("Properties at Data 0xFF: " + count);
            for (int i = 0; i < count; i++)
            {
                int address = 0x100 + 16 * i;
                byte[] record = device.DataMemory.Skip(address).Take(10).ToArray();
                Console.WriteLine("0x{0:X3}: {1}", address, BitConverter.ToString(record));
            }
        }
    }
}
