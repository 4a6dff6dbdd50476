// Stand-in for the host's SDK (Knx.Ets.Sdk.Project and Knx.Ets.Sdk.Product): only what the
// plug-in calls, written from its calls, plus the Data memory that stands in for the device's.
using System.Xml;
using Knx.Ets.Sdk.Product;

namespace Knx.Ets.Sdk.Project
{
    public class Device
    {
        public Hardware2Program Hardware2Program { get; set; }

        public ProjectRoot Root { get; set; }

        /// <summary>
        /// The device's Data memory, 0x800 bytes: all that the plug-in addresses.
        /// </summary>
        public byte[] DataMemory { get; } = new byte[0x800];
    }

    public class ProjectRoot
    {
        /// <summary>
        /// Maps the prefix knx to the namespace of the project's documents.
        /// </summary>
        public IXmlNamespaceResolver NamespaceResolver { get; set; }
    }
}

namespace Knx.Ets.Sdk.Product
{
    public class Hardware2Program
    {
        public ApplicationProgram ApplicationProgram { get; set; }
    }

    public class ApplicationProgram
    {
        public XmlDocument DeviceCompare { get; set; }
    }
}
