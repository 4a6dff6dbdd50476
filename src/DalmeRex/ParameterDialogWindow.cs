/*
 * Loads device property records from a chosen XML file and writes them into a KNX device's data
 * memory through the ETS plug-in SDK. Typing or picking a path updates FullPath, whose change
 * event enables the download button. A download confirms with the user, then GetXmlData counts and
 * parses the records into the shared gd arrays and uintPropertyAmount. DownloadData then connects,
 * and SendData writes one record per 16-byte slot plus a count byte. Failures show a message box,
 * are appended to the results box and are summarised in the status label. The plug-in class
 * creates the window and passes itself in, so the window can reach the device.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Knx.Ets.Sdk.PlugIn;
using Knx.Ets.Sdk.Network;
using System.Xml;

namespace DalmeRex
{
    /// <summary>
    /// Interaction logic for ParameterDialogWindow.xaml
    /// </summary>
    public partial class ParameterDialogWindow
    {

        /// <summary>
        /// Plug-in that created this window; DownloadData asks it for the DeviceManagement used to
        /// reach the device.
        /// </summary>
        private readonly UiParameterPluginBase _pluginBase;
        /// <summary>
        /// Raised by the FullPath setter only when the value really changes. The constructor
        /// subscribes the handler that toggles the download button, and Window_Closed removes it.
        /// </summary>
        private event Action FullPathChanged;

        /// <summary>
        /// Shared parse buffer of ten byte arrays, one per field, indexed by property number.
        /// GetXmlData fills it and SendData reads it back column by column. The instance is reused
        /// across downloads, so SendData only reads the first uintPropertyAmount entries.
        /// </summary>
        private DalneNor.GetData gd = new DalneNor.GetData();

        /// <summary>
        /// Count of records to send. GetXmlData sets it first to the counted Property tags, then to
        /// the records actually parsed. SendData uses it as its loop bound and writes it to the
        /// device as one byte, which fits because counting is capped at MAX_PROPERTY.
        /// </summary>
        private uint uintPropertyAmount = 0;

        /// <summary>
        /// Cleared at the start of each download and set by the counting pass when it meets a
        /// property beyond MAX_PROPERTY.
        /// </summary>
        private bool bOutOfRange = false;

        private string sFullPath_;
        /// <summary>
        /// The setter compares before assigning, so setting the same text again raises no
        /// FullPathChanged.
        /// </summary>
        private string FullPath
        {
            get { return sFullPath_; }
            set
            {
                if (sFullPath_ != value)
                {
                    sFullPath_ = value;
                    OnFullPathChanged();
                }
            }
        }

        /// <summary>
        /// Checks for subscribers first, because invoking an event with none attached throws a
        /// NullReferenceException.
        /// </summary>
        private void OnFullPathChanged()
        {
            if (FullPathChanged != null)
            {
                FullPathChanged();
            }
        }


        public ParameterDialogWindow(UiParameterPluginBase pluginBase)
        {

            try
            {

                InitializeComponent();

                _pluginBase = pluginBase;
                FullPathChanged += ParameterDialogWindow_FullPathChanged;
                // Download stays disabled until a non-blank path is entered; from then on the
                // FullPathChanged handler controls it.
                btnDownload.IsEnabled = false;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        void ParameterDialogWindow_FullPathChanged()
        {
            // Whitespace-only paths count as empty, so GetXmlData is only reached from the button
            // with a non-blank path.
            btnDownload.IsEnabled = !string.IsNullOrWhiteSpace(FullPath);
        }


        /// <summary>
        /// Get all xml parameter data related
        /// to Property_Identifiers node.
        /// </summary>
        private bool GetXmlData()
        {
            // Stays false unless the end of the try block is reached; every error path either
            // returns false directly or falls into the catch.
            bool bRet = false;

            XmlTextReader xr = null;
            XmlTextReader xmlTr = null;
            try
            {
                // Now, know the type of dsXML, generate an
                // XmlReader for it from the path given
                if (FullPath != null)
                {
                    xr = new XmlTextReader(FullPath);
                }
                xr.WhitespaceHandling = WhitespaceHandling.None;
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                xr.XmlResolver = null;

                // Use the same method as the actual download to determine number of properties in XML
                // Everything hinges on the number of properties
                uint propertyNode = 0;
                // First pass. Once the Property_Identifiers start tag is met, the inner loop reads
                // on to the end of the file. It counts every Property start tag it passes,
                // including any that lie outside that element.
                while (xr.Read())
                {
                    if (xr.Name == "Property_Identifiers" && xr.NodeType == XmlNodeType.Element)
                    {
                        while (xr.Read())
                        {
                            if (xr.Name == "Property" && xr.NodeType == XmlNodeType.Element)
                            {
                                // Counting stops at MAX_PROPERTY (112). A further property
                                // sets the flag, which tells the user that it and any after it
                                // were dropped.
                                if (propertyNode >= DalneNor.Globals.MAX_PROPERTY)
                                {
                                    bOutOfRange = true;
                                    break;
                                }
                                propertyNode++;
                            }
                        }
                    }
                }

                // The first reader is closed and nulled before the second pass, so the close logic
                // further down skips it.
                xr.Close();
                xr = null;

                // A file with no Property_Identifiers element, or no Property tag after it, stops
                // here before the second pass.
                if (propertyNode == 0)
                {
                    MessageBox.Show("Error : Property_Identifiers tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                uintPropertyAmount = propertyNode;

                // Init the index to the first property node
                propertyNode = 0;

                // Open the file again but read and parse each line
                xmlTr = new XmlTextReader(FullPath);
                xmlTr.WhitespaceHandling = WhitespaceHandling.None;
                xmlTr.XmlResolver = null;

                string strBuffer;

                // Each loop that reads the file stops once the counted properties are read.
                while (propertyNode < uintPropertyAmount && xmlTr.Read())
                {

                    // Second pass. Each record is found by its DatapointTypeCode, not by its
                    // Property tag, and its fields are read in a fixed order into gd at index
                    // propertyNode.
                    if (xmlTr.Name == "Property_Identifiers" && xmlTr.NodeType == XmlNodeType.Element)
                    {

                        // Expecting this to have downwind nodes Property, Knx_DataPoint_Info and Conversion

                        while (propertyNode < uintPropertyAmount && xmlTr.Read())
                        {
                            // Only the first node after the Property_Identifiers start tag reaches
                            // this test. The loop below runs on across later Property elements
                            // until all counted records are read or the file ends. So a first
                            // child other than Property is reported as a missing Property tag.
                            if (xmlTr.Name == "Property" && xmlTr.NodeType == XmlNodeType.Element)
                            {
                                // Skips nodes until the next DatapointTypeCode start tag, so
                                // unrelated children before it are tolerated.
                                while (propertyNode < uintPropertyAmount && xmlTr.Read())
                                {
                                    if (xmlTr.Name == "DatapointTypeCode" && xmlTr.NodeType == XmlNodeType.Element)
                                    {
                                        // ReadElementString returns the text and leaves the reader
                                        // on the node after the end tag, so the next field is
                                        // tested without another Read. DatapointDirection and then
                                        // PCO_VariableIndex must follow with no node in between.
                                        // An empty element gives an empty string, which the
                                        // GetData methods store as 0xFF.
                                        strBuffer = xmlTr.ReadElementString();
                                        // For "9.001", GetDataPointTypeCode stores 9 and 1 in the
                                        // two type-code arrays.
                                        gd.GetDataPointTypeCode(strBuffer, (int)propertyNode);

                                        if (xmlTr.Name == "DatapointDirection" && xmlTr.NodeType == XmlNodeType.Element)
                                        {
                                            strBuffer = xmlTr.ReadElementString();
                                            gd.GetDataPointDirection(strBuffer, (int)propertyNode);

                                            if (xmlTr.Name == "PCO_VariableIndex" && xmlTr.NodeType == XmlNodeType.Element)
                                            {
                                                strBuffer = xmlTr.ReadElementString();
                                                // For "300", the index is split into 1 and 44, since
                                                // 1 * 256 + 44 = 300.
                                                gd.GetPCOVariableIndex(strBuffer, (int)propertyNode);

                                                // Unlike the fields above, PCO_VariableType is
                                                // searched for, so other nodes may sit between it
                                                // and PCO_VariableIndex.
                                                while (xmlTr.Read())
                                                {
                                                    if (xmlTr.Name == "PCO_VariableType" && xmlTr.NodeType == XmlNodeType.Element)
                                                    {
                                                        strBuffer = xmlTr.ReadElementString();
                                                        gd.GetPCOVariableType(strBuffer, (int)propertyNode);

                                                        // PCO_Conversion_Rule is likewise searched for; the
                                                        // four fields after it must then follow it directly.
                                                        while (xmlTr.Read())
                                                        {
                                                            if (xmlTr.Name == "PCO_Conversion_Rule" && xmlTr.NodeType == XmlNodeType.Element)
                                                            {
                                                                strBuffer = xmlTr.ReadElementString();
                                                                gd.GetPCOConversionRule(strBuffer, (int)propertyNode);

                                                                if (xmlTr.Name == "PCO_Conversion_Scale" && xmlTr.NodeType == XmlNodeType.Element)
                                                                {
                                                                    strBuffer = xmlTr.ReadElementString();
                                                                    gd.GetPCOConversionScale(strBuffer, (int)propertyNode);

                                                                    if (xmlTr.Name == "Knx_DataPoint_Line_Address" && xmlTr.NodeType == XmlNodeType.Element)
                                                                    {
                                                                        strBuffer = xmlTr.ReadElementString();
                                                                        gd.GetKnxDataPointLineAddress(strBuffer, (int)propertyNode);

                                                                        if (xmlTr.Name == "Knx_Datapoint_GroupAddress" && xmlTr.NodeType == XmlNodeType.Element)
                                                                        {
                                                                            strBuffer = xmlTr.ReadElementString();
                                                                            gd.GetKnxDatapointGroupAddress(strBuffer, (int)propertyNode);

                                                                            if (xmlTr.Name == "Knx_Datapoint_Z_FieldAddress" && xmlTr.NodeType == XmlNodeType.Element)
                                                                            {
                                                                                strBuffer = xmlTr.ReadElementString();
                                                                                // The Z-field value goes into the tenth array, but a
                                                                                // range error is flagged in bit 7 of the address
                                                                                // byte.
                                                                                gd.GetKnxDatapointZFieldAddress(strBuffer, (int)propertyNode);

                                                                                // Only a fully read record advances the index. This
                                                                                // break leaves the PCO_Conversion_Rule scan, the
                                                                                // break after it leaves the PCO_VariableType scan,
                                                                                // and the DatapointTypeCode search then looks for
                                                                                // the next record.
                                                                                propertyNode++;
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                MessageBox.Show("Error : Knx_Datapoint_Z_FieldAddress tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                                                return false;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            MessageBox.Show("Error : Knx_Datapoint_GroupAddress tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                                            return false;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        MessageBox.Show("Error : Knx_DataPoint_Line_Address tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                                        return false;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    MessageBox.Show("Error : PCO_Conversion_Scale tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                                    return false;
                                                                }
                                                            }
                                                        }
                                                        // Reached both after a finished record and when the
                                                        // scan ran off the end of the file; EOF tells the
                                                        // two apart.
                                                        if (xmlTr.EOF)
                                                        {
                                                            MessageBox.Show("Error : PCO_Conversion_Rule tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                            return false;
                                                        }
                                                        break;
                                                    }
                                                }
                                                if (xmlTr.EOF)
                                                {
                                                    MessageBox.Show("Error : PCO_VariableType tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    return false;
                                                }

                                            }
                                            else
                                            {
                                                MessageBox.Show("Error : PCO_VariableIndex tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                return false;
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("Error : DatapointDirection tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return false;
                                        }
                                    }
                                }
                                // The DatapointTypeCode search ends either when all counted
                                // records are read or at EOF. With three Property tags but only
                                // two DatapointTypeCode records, the file runs out and this error
                                // is shown.
                                if (xmlTr.EOF)
                                {
                                    MessageBox.Show("Error : DatapointTypeCode tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return false;
                                }

                            }
                            else
                            {
                                MessageBox.Show("Error : Property tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                                return false;
                            }
                        }
                    }
                    // Reports a second pass that read to the end without completing any record.
                    if (xmlTr.EOF && propertyNode == 0)
                    {
                        MessageBox.Show("Error : Property_Identifiers tag not found.", "Data extraction error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                }

                // Stores the number of records actually parsed as SendData's loop bound.
                uintPropertyAmount = propertyNode;

                // xr was nulled after the first pass, so this branch closes the second reader.
                if (xr != null)
                    xr.Close();
                else if (xmlTr != null)
                    xmlTr.Close();
                else
                {
                    MessageBox.Show("Error : stream reader cannot be created.", "XML file", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Success is returned even when bOutOfRange is set; ButtonDownload_Click adds the
                // out-of-range note to the status instead.
                bRet = true;
            }
            catch (Exception ex)
            {
                // Errors thrown by XmlTextReader or by the Parse calls in GetData land here and
                // leave bRet false. Examples are a DatapointTypeCode without a dot and a
                // conversion scale above 255.
                MessageBox.Show(ex.Message, "XML file", MessageBoxButton.OK, MessageBoxImage.Error);
                ResultsWriteLine(ex.Message);
            }
            finally
            {
                // Early returns and exceptions also release the file.
                if (xr != null)
                    xr.Close();
                if (xmlTr != null)
                    xmlTr.Close();
            }
            return bRet;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaches the handler that the constructor subscribed.
            FullPathChanged -= ParameterDialogWindow_FullPathChanged;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonChoose_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.CheckPathExists = true;
            openFileDlg.CheckFileExists = true;
            openFileDlg.Filter = "XML File|*.xml";
            openFileDlg.Multiselect = false;
            openFileDlg.Title = "Choose XML file";

            if (!string.IsNullOrEmpty(txtPath.Text))
            {
                // Opens the dialog in the folder of the current path when one has been entered.
                openFileDlg.InitialDirectory = Path.GetDirectoryName(txtPath.Text);
            }

            // Setting txtPath.Text raises TextChanged, which updates FullPath and so enables the
            // download button.
            if (openFileDlg.ShowDialog() == true)
            {
                txtPath.Text = openFileDlg.FileName;
            }
        }

        /// <summary>
        /// Writes each parsed record into the device's data memory, then the record count. The
        /// first write that throws makes it return false without rethrowing.
        /// </summary>
        private bool SendData(DeviceManagement deviceManager)
        {

            try
            {
                // One ten-byte buffer is refilled and reused for every record.
                byte[] writeBytes = new byte[DalneNor.Globals.BUFFER_LENGTH];

                // Records go into 16-byte slots starting at 0x100, and only the first ten bytes of
                // each slot are written. Stopping at 0x800 leaves 112 slots, matching
                // MAX_PROPERTY: record 111 lands at 0x100 + 111 * 16 = 0x7F0.
                ushort writeAddress = 0x100;

                for (uint i = 0; i < uintPropertyAmount; i++)
                {

                    if (writeAddress >= 0x800)
                        break;

                    for (uint j = 0; j < DalneNor.Globals.BUFFER_LENGTH; j++)
                    {
                        // Transposes the field-major arrays: byte j of the buffer is field j of
                        // property i, so byte 8 is the line and group address byte.
                        writeBytes[j] = gd.byteArray[j][i];
                    }

                    deviceManager.WriteMemory(ResourceAddressSpace.Data,
                        writeAddress, writeBytes, null, WriteOptions.Verify);

                    ResultsWriteLine("Write Data successful");

                    writeAddress += 16;
                }

                // The count byte sits just below the first slot. It is written after all records,
                // so a failed record write skips it.
                writeAddress = 0xFF;

                // enter the number of properties for GUI to verify later
                byte[] bnoProps = new byte[1];
                bnoProps[0] = (byte)uintPropertyAmount;

                deviceManager.WriteMemory(ResourceAddressSpace.Data,
                                               writeAddress, bnoProps, null, WriteOptions.Verify);
            }

            catch (Exception ex)
            {
                // The caller sees only false, so the cause is logged here.
                ResultsWriteLine(ex.Message);
                return false;
            }

            return true;
        }

        private void ButtonDownload_Click(object sender, RoutedEventArgs e)
        {

            bOutOfRange = false;

            // A No answer touches neither the file nor the device.
            if (MessageBoxResult.No == MessageBox.Show("Are you sure you want to download data ?", "Confirmation request", MessageBoxButton.YesNo, MessageBoxImage.Hand))
            {
                labelStatus.Text = "Procedure aborted.";
                return;
            }

            // The wait cursor covers both parse and download; the finally block restores it on
            // every return path.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                labelStatus.Text = "Performing operation...";

                // Parsing must succeed first, because DownloadData sends whatever GetXmlData left
                // in gd and uintPropertyAmount.
                if (GetXmlData() == false)
                {
                    labelStatus.Text = "Last XML parsing failure.";
                    return;
                }

                if (!DownloadData())
                {
                    labelStatus.Text = "Last download failure.";
                    return;
                }

                labelStatus.Text = "Last download success.";
                // Only the counting pass sets bOutOfRange, so this note means properties past
                // MAX_PROPERTY were left out of the download.
                if (bOutOfRange == true)
                {
                    labelStatus.Text += " XML data out of range.";
                }

            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

        }

        private void ResultsWriteLine(string msg)
        {

            // Each message becomes its own line, and the caret and view move to the end so the
            // newest line stays visible.
            txtShowResults.AppendText(msg);
            txtShowResults.AppendText("\r\n");
            txtShowResults.CaretPosition = txtShowResults.Document.ContentEnd;

            txtShowResults.ScrollToEnd();
        }

        private bool DownloadData()
        {

            bool bRet = true;

            // The using block disposes the device manager however the download ends.
            using (DeviceManagement deviceManager = _pluginBase.CreateDeviceManagement(false))
            {
                // A null result is reported as a connection failure, with a hint to check the
                // physical address.
                if (deviceManager != null)
                {
                    try
                    {
                        deviceManager.Connect();

                        ResultsWriteLine("Connection successfully opened!");

                        bRet = SendData(deviceManager);
                    }
                    catch (COMException comEx)
                    {
                        // COM errors are caught ahead of the general handler. Both paths show the
                        // message, log it and mark the download failed.
                        MessageBox.Show(comEx.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                        ResultsWriteLine(comEx.Message);
                        bRet = false;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                        ResultsWriteLine(ex.Message);
                        bRet = false;
                    }
                    finally
                    {
                        // Disconnect runs even when Connect itself threw. The closed message is
                        // logged only when nothing failed, so a false result from SendData also
                        // suppresses it.
                        deviceManager.Disconnect();

                        if (bRet == true)
                        {
                            ResultsWriteLine("Connection successfully closed!");
                        }
                    }

                }
                else
                {
                    string strErrorMessage = "Connection failed. Physical Address is set?";
                    MessageBox.Show(strErrorMessage, "Bus communication error", MessageBoxButton.OK, MessageBoxImage.Error);
                    ResultsWriteLine(strErrorMessage);
                    bRet = false;
                }
            }
            return bRet;
        }

        private void txtPath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Every edit or dialog pick passes through here; FullPath raises its change event only
            // when the text differs.
            FullPath = txtPath.Text;
        }
    }
}

namespace DalmeRex
{
    using System.Windows;
    using System.Xml;
    using System.Xml.XPath;

    using Knx.Ets.Sdk.Product;
    using Knx.Ets.Sdk.Project;

    /// <summary>
    /// Marks the class as an ETS UI plug-in with the GeneralProperties capability.
    /// </summary>
    [UiPlugInInfo(UiPlugInCapabilities.GeneralProperties)]
    public class ParameterDialogPluginDemo : UiParameterPluginBase
    {

        public ParameterDialogPluginDemo(Device device, object context)
            : base(device, context)
        {

        }

        protected override Window CreatePluginWindow()
        {
            // Passes itself to the window, which later calls CreateDeviceManagement on it to reach
            // the device.
            return new ParameterDialogWindow(this);
        }

        public void LanguageSelection()
        {
        }

        public void DeviceCompare()
        {
            ApplicationProgram app = this.Device.Hardware2Program.ApplicationProgram;
            XmlDocument deviceCompare = app.DeviceCompare;
            IXmlNamespaceResolver res = this.Device.Root.NamespaceResolver;
            // The knx prefix is resolved through the device root's namespace resolver, and the
            // pattern matches ExcludeMemory elements at any depth of the device-compare document.
            XPathNodeIterator xpit = deviceCompare.CreateNavigator().Select("//knx:ExcludeMemory", res);
            while (xpit.MoveNext())
            {
                if (xpit.Current != null)
                {
                    string codeSegment = xpit.Current.GetAttribute("CodeSegment", "");
                    string offset = xpit.Current.GetAttribute("Offset", "");
                }
            }
        }


    }
}
