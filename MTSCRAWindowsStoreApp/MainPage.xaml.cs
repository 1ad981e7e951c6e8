/*
 * Drives a card reader demo page. The constructor subscribes page handlers to the MTUWPDemo events
 * and starts a device scan; the user then picks a connection type and a device, and openSCRADevice
 * connects. Device events may arrive off the UI thread, so every handler that touches controls
 * goes through Dispatcher.RunAsync, mostly via sendToDisplay, which appends to OutputBlock and
 * sets mUpdateScrolling for the auto-scroll in OutputBlock_LayoutUpdated. EMV transactions are
 * started from the card type check boxes, the timeout and the Quick Chip setting. The device then
 * raises selection, ARQC and result events, which are answered through setUserSelectionResult and
 * setAcquirerResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Devices.Enumeration;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using FENLAFEN;
using System.Text;
using MTSCRAWindowsStoreApp;

namespace MTSCRAWindowsStoreApp
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Single MTUWPDemo instance created in the constructor. All device I/O and every event
        /// this page reacts to go through it, and methods that might run before it exists check it
        /// for null.
        /// </summary>
        MTUWPDemo m_uwpDemo;
        /// <summary>
        /// Stored by connect from the connection type box; openDevice reads the combo box again
        /// rather than this field.
        /// </summary>
        private MTConnectionType m_connectionType;
        private bool m_startTransactionActionPending = false;
        private bool m_turnOffLEDPending = false;
        /// <summary>
        /// EMV transaction timeout passed to startTransaction. getEMVTimeoutValue overwrites it
        /// from EMVTimeoutCB and falls back to it when the box can't be read.
        /// </summary>
        private byte m_emvTimeout = 60;
        /// <summary>
        /// Selected index of ARQCResponseCB: 0 sends ApprovedARC, 1 sends DeclinedARC and 2 sends
        /// no acquirer response at all (see ARQCReceived).
        /// </summary>
        private int m_emvARCType = 0;
        /// <summary>
        /// Card interfaces for the next transaction. updateCardType copies them from the check
        /// boxes and getCardTypeValue combines them into a bit mask.
        /// </summary>
        private bool m_enableSwipe = false;
        private bool m_enableChip = true;
        private bool m_enableContactless = false;
        /// <summary>
        /// Mirrors QuickChipCheckBox. While true, ARQCReceived sends no response and
        /// startTransaction sets 0x80 in the command type.
        /// </summary>
        private bool m_quickChip = false;
        /// <summary>
        /// Set by sendToDisplay and cleared by OutputBlock_LayoutUpdated, so the view scrolls to
        /// the end once after new text is laid out. Both touch it only inside UI thread code.
        /// </summary>
        protected bool mUpdateScrolling = false;
        
        public MainPage()
        {
            InitializeComponent();

            m_uwpDemo = new MTUWPDemo();

            sendToDisplay("[Version Info]");
            sendToDisplay(m_uwpDemo.getSDKInfo());

            // Handlers are attached before scanDevices runs at the end of the constructor, so a
            // device list produced by that first scan reaches DeviceListReceived.
            m_uwpDemo.DeviceListReceived += new MTUWPDemo.DeviceListHandler( DeviceListReceived );
            m_uwpDemo.ConnectionStateChanged += new MTUWPDemo.ConnectionStateHandler( ConnectionStateChanged );
            m_uwpDemo.CardDataStateChanged += new MTUWPDemo.CardDataStateHandler( CardDataStateChanged );
            m_uwpDemo.CardDataReceived += new MTUWPDemo.CardDataHandler( CardDataReceived );
            m_uwpDemo.DeviceResponseReceived += new MTUWPDemo.DeviceResponseHandler( DeviceResponseReceived );
            m_uwpDemo.DeviceExtendedResponseReceived += new MTUWPDemo.DeviceExtendedResponseHandler( DeviceExtendedResponseReceived );

            m_uwpDemo.TransactionStatusReceived += new MTUWPDemo.TransactionStatusHandler( TransactionStatusReceived );
            m_uwpDemo.DisplayMessageRequestReceived += new MTUWPDemo.DisplayMessageRequestHandler( DisplayMessageRequestReceived );
            m_uwpDemo.UserSelectionRequestReceived += new MTUWPDemo.UserSelectionRequestHandler( UserSelectionRequestReceived );
            m_uwpDemo.ARQCReceived += new MTUWPDemo.ARQCReceivedHandler( ARQCReceived );
            m_uwpDemo.TransactionResultReceived += new MTUWPDemo.TransactionResultHandler( TransactionResultReceived );
            m_uwpDemo.EMVCommandResultReceived += new MTUWPDemo.EMVCommandResultHandler( EMVCommandResultReceived );

            // The initial check box states come from the field defaults, so only chip starts
            // checked. enableConnectedInterface later overwrites them from the device features.
            SwipeCheckBox.IsChecked = m_enableSwipe;
            ChipCheckBox.IsChecked = m_enableChip;
            ContactlessCheckBox.IsChecked = m_enableContactless;
           
            m_emvTimeout = 60;
            // The field and the box are set separately. getEMVTimeoutValue reads the box's
            // selected value when a transaction starts, so the box decides the timeout from then
            // on.
            EMVTimeoutCB.SelectedIndex = 2;


            // Scans at once for the connection type preselected in the page markup.
            MTConnectionType connectionType = getConnectionType();
            scanDevices( connectionType );
        }

        /// <summary>
        /// Parses the selected timeout text into a byte and stores it. If nothing is selected or
        /// the text is not an integer, the exception is swallowed and the stored value is returned,
        /// which is 60 until a parse succeeds.
        /// </summary>
        private byte getEMVTimeoutValue()
        {
            try
            {
                string emvTimeout = EMVTimeoutCB.SelectedValue.ToString();
                m_emvTimeout = (byte)(Convert.ToInt32(emvTimeout));
            }
            catch (Exception ex)
            {

            }
            return m_emvTimeout;
        }


        /// <summary>
        /// Copies the three check boxes into the m_enable fields, and a null (indeterminate) box
        /// counts as unchecked. It must run before getCardTypeValue, as EMVStartButton_Click does.
        /// </summary>
        private void updateCardType()
        {
            bool? swipeChecked = SwipeCheckBox.IsChecked;
            bool? chipChecked = ChipCheckBox.IsChecked;
            bool? contactlessChecked = ContactlessCheckBox.IsChecked;

            m_enableSwipe = swipeChecked.GetValueOrDefault() == true;
            m_enableChip = chipChecked.GetValueOrDefault() == true;
            m_enableContactless = contactlessChecked.GetValueOrDefault() == true;
        }

        /// <summary>
        /// Builds the card type bit mask: swipe 0x01, chip 0x02, contactless 0x04. For example,
        /// chip and contactless enabled give 0x06, and nothing enabled gives 0.
        /// </summary>
        private byte getCardTypeValue()
        {
            byte cardType = 0;
            
            if (m_enableSwipe)
            {
                cardType |= 0x01;
            }
            if (m_enableChip)
            {
                cardType |= 0x02;
            }
            if (m_enableContactless)
            {
                cardType |= 0x04;
            }
            return cardType;
        }

        /// <summary>
        /// Handler for a finished scan. The list may arrive on a non-UI thread, so the combo box is
        /// rebuilt inside the dispatcher call.
        /// </summary>
        protected async void DeviceListReceived(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList)
        {
            // Update the UI with the received device list
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
            {
                // Clear device address combo box
                DeviceAddressCB.Items.Clear();

                // Update device address combo box if there are devices available
                if ( deviceList.Count > 0 )
                {
                    // The items are the MTDeviceInformation objects themselves; getDeviceAddress,
                    // getDeviceID and displayDeviceInformation cast the selected item back.
                    foreach ( MTDeviceInformation deviceInformation in deviceList )
                    {
                        DeviceAddressCB.Items.Add( deviceInformation );
                    }

                    // Show the device address combo box
                    DeviceAddressCB.Visibility = Visibility.Visible;
                    // Selecting the first entry lets Connect work without an explicit user choice.
                    DeviceAddressCB.SelectedIndex = 0;
                }



                // Use the device address combo box
                DeviceAddressCB.IsEnabled = true;
            });
        }

        /// <summary>
        /// Switches the controls between connected and disconnected. Connect, scan and device
        /// choice are usable only while disconnected, and command buttons only while connected.
        /// Device features are fetched from m_uwpDemo on every call.
        /// </summary>
        private void enableConnectedInterface( bool enabled )
        {
            MTDeviceFeatures deviceFeatures = m_uwpDemo.getDeviceFeatures();

            
            ConnectButton.IsEnabled = !enabled;
            DisconnectButton.IsEnabled = enabled;
            DeviceAddressCB.IsEnabled = !enabled;
            
            ScanButton.IsEnabled = !enabled;
            
            SendCommandButton.IsEnabled = enabled;
            GetDeviceInfoButton.IsEnabled = enabled;
        
            bool msrPowerSaver = deviceFeatures.MSRPowerSaver;
            msrPowerSaver = true;
            SetMSROnButton.IsEnabled = msrPowerSaver ? enabled : false;
            SetMSROffButton.IsEnabled = msrPowerSaver ? enabled : false;
            // Set Time stays enabled in both states.
            SetTimeButton.IsEnabled = true;

            // Each card type box is enabled only when the device reports that feature and the page
            // is in the connected state.
            SwipeCheckBox.IsEnabled = deviceFeatures.MSR ? enabled : false;
            ChipCheckBox.IsEnabled = deviceFeatures.Contact ? enabled : false;
            ContactlessCheckBox.IsEnabled = deviceFeatures.Contactless ? enabled : false;

            // The same rule sets the checked state. Every supported interface starts checked when
            // the device becomes available, and all are cleared on disconnect, replacing any
            // earlier user choice.
            SwipeCheckBox.IsChecked = deviceFeatures.MSR ? enabled : false;
            ChipCheckBox.IsChecked = deviceFeatures.Contact ? enabled : false;
            ContactlessCheckBox.IsChecked = deviceFeatures.Contactless ? enabled : false;
        }

        /// <summary>
        /// Variant that also locks ConnectionTypeCB and enables every card type box without
        /// consulting device features.
        /// </summary>
        private void enableConnectedInterface_old(bool enabled)
        {
            ConnectButton.IsEnabled = !enabled;
            DisconnectButton.IsEnabled = enabled;
            ConnectionTypeCB.IsEnabled = !enabled;
            DeviceAddressCB.IsEnabled = !enabled;

            ScanButton.IsEnabled = !enabled;

            SendCommandButton.IsEnabled = enabled;
            GetDeviceInfoButton.IsEnabled = enabled;

            SetMSROnButton.IsEnabled = enabled;
            SetMSROffButton.IsEnabled = enabled;
            SetTimeButton.IsEnabled = true;

            SwipeCheckBox.IsEnabled = enabled;
            ChipCheckBox.IsEnabled = enabled;
            ContactlessCheckBox.IsEnabled = enabled;
        }

        /// <summary>
        /// Start and Cancel are toggled together; ConnectionStateChanged turns them on only for
        /// devices that report EMV support.
        /// </summary>
        private void enableEMVInterface(bool enabled)
        {
            EMVStartButton.IsEnabled = enabled;
            EMVCancelButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Prints the name, the address and, if nonzero, the product ID of the device selected in
        /// DeviceAddressCB. The format pads the ID to two hex digits, so 17 prints as 0x11 and 5 as
        /// 0x05.
        /// </summary>
        private void displayDeviceInformation()
        {
            MTDeviceInformation deviceInfo = (MTDeviceInformation) DeviceAddressCB.SelectedValue;
            if (deviceInfo != null)
            {
                string deviceInfoText = "[Device Information]\n";
                deviceInfoText += string.Format( "Name={0}\n", deviceInfo.Name );
                deviceInfoText += string.Format( "Address={0}\n", deviceInfo.Address );
                if ( deviceInfo.ProductId > 0)
                {
                    deviceInfoText += string.Format( "ProductID=0x{0,2:X2}\n", deviceInfo.ProductId );
                }
                sendToDisplay( deviceInfoText );
            }
        }

        /// <summary>
        /// Prints the supported card types and two yes/no flags from getDeviceFeatures, or nothing
        /// when features are unavailable. Example: a device with MSR and Contact only gives the
        /// line Supported Types: (MSR) (Contact).
        /// </summary>
        private void displayDeviceFeatures()
        {
            if (m_uwpDemo != null)
            {
                MTDeviceFeatures deviceFeatures = m_uwpDemo.getDeviceFeatures();
                if (deviceFeatures != null)
                {
                    string deviceFeaturesText = "[Device Features]\n";
                    deviceFeaturesText += "Supported Types: ";
                    if (deviceFeatures.MSR)
                    {
                        deviceFeaturesText += "(MSR) ";
                    }
                    if (deviceFeatures.Contact)
                    {
                        deviceFeaturesText += "(Contact) ";
                    }
                    if (deviceFeatures.Contactless)
                    {
                        deviceFeaturesText += "(Contactless) ";
                    }
                    deviceFeaturesText += "\n";


                    deviceFeaturesText += string.Format("MSR Power Saver: {0}\n", deviceFeatures.MSRPowerSaver ? "Yes" : "No");
                    deviceFeaturesText += string.Format("Battery Backed Clock: {0}", deviceFeatures.BatteryBackedClock ? "Yes" : "No");
                    sendToDisplay( deviceFeaturesText );
                }
            }
        }

        /// <summary>
        /// Logs the new state, then updates the controls on the UI thread. Disconnected, Connected
        /// and UpdatingFirmware all disable the connected interface and gray the output area; any
        /// state without a case changes nothing.
        /// </summary>
        private async void ConnectionStateChanged(object sender, MTConnectionState state)
        {
            sendToDisplay("State: " + state);
            // Update the device arrival UI depending on the device state
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
            {
                switch (state)
                {
                    default:
                        break;
                    case MTConnectionState.Disconnected:
                        enableConnectedInterface(false);
                        enableEMVInterface(false);
                        OutputScrollViewer.Background = new SolidColorBrush(Colors.Gray);
                        break;

                    case MTConnectionState.Connected:
                        enableConnectedInterface(false);
                        enableEMVInterface(false);
                        OutputScrollViewer.Background = new SolidColorBrush(Colors.Gray);
                        // Connected also prints the details of the device chosen in
                        // DeviceAddressCB.
                        displayDeviceInformation();
                        break;

                    case MTConnectionState.UpdatingFirmware:
                        enableConnectedInterface(false);
                        enableEMVInterface(false);
                        OutputScrollViewer.Background = new SolidColorBrush(Colors.Gray);
                        break;

                    case MTConnectionState.Available:
                        // Only Available turns the connected interface on. It also prints features
                        // and capabilities, enables the EMV buttons for EMV devices only, clears
                        // both message boxes and turns the output area white.
                        enableConnectedInterface(true);
                        displayDeviceFeatures();
                        if (m_uwpDemo.isDeviceOEM())
                        {
                            sendToDisplay("This device is OEM.");
                        }
                        if (m_uwpDemo.isDeviceEMV())
                        {
                            sendToDisplay("This device supports EMV.");
                            EMVStartButton.IsEnabled = true;
                            EMVCancelButton.IsEnabled = true;
                        }
                        sendToDisplay("Power Management Value: " + m_uwpDemo.getPowerManagementValue());
                        clearMessage();
                        clearMessage2();
                        OutputScrollViewer.Background = new SolidColorBrush(Colors.White);
                        break;
                }
            });
        }

        /// <summary>
        /// Logs a label for the three known card data states; any other state prints nothing.
        /// </summary>
        private void CardDataStateChanged(object sender, MTCardDataState state)
        {
            switch (state)
            {
                default:
                    break;

                case MTCardDataState.Error:
                    sendToDisplay( "[Data Error]" );
                    break;

                case MTCardDataState.None:
                    sendToDisplay( "[Data Not Ready]" );
                    break;

                case MTCardDataState.Ready:
                    sendToDisplay( "[Data Ready]" );
                    break;
            }
        }

        /// <summary>
        /// Clears the log and both message boxes, then prints the card data and card info as
        /// formatted by m_uwpDemo. The cardData argument itself is not read.
        /// </summary>
        private void CardDataReceived(object sender, IMTCardData cardData)
        {
            clearDisplay();
            clearMessage();
            clearMessage2();
            sendToDisplay("[Card Data]");
            sendToDisplay(m_uwpDemo.getCardData());

            sendToDisplay("[Card Info]");
            sendToDisplay(m_uwpDemo.getCardInfo());
        }

        private void DeviceResponseReceived(object sender, String data)
        {
            sendToDisplay("[Device Response]");
            sendToDisplay(data);
        }

        private void DeviceExtendedResponseReceived(object sender, String data)
        {
            sendToDisplay("[Device Extended Response]");
            sendToDisplay(data);
        }

        /// <summary>
        /// Transaction status bytes are shown only as hex.
        /// </summary>
        protected void TransactionStatusReceived(object sender, byte[] data)
        {
            sendToDisplay("[Transaction Status]");
            sendToDisplay(MTParser.getHexString(data));
        }

        /// <summary>
        /// Decodes the request as UTF-8 text, logs it and shows it in MessageTextBox. A null or
        /// empty payload gives an empty string, which clears the box.
        /// </summary>
        protected void DisplayMessageRequestReceived(object sender, byte[] data)
        {
            sendToDisplay("[Display Message Request]");
            String message = "";

            if (data != null && data.Length > 0)
            {
                message = Encoding.UTF8.GetString(data, 0, data.Length);
            }
            sendToDisplay( message );

            displayMessage( message );
        }

        /// <summary>
        /// Logs the raw request in hex, then parses it and shows the selection dialog.
        /// </summary>
        protected void UserSelectionRequestReceived(object sender, byte[] data)
        {
            sendToDisplay("[User Selection Request]");
            sendToDisplay( MTParser.getHexString( data ) );

            processSelectionRequest(data);
        }

        /// <summary>
        /// Splits data from offset into UTF-8 strings, each ended by a 0x00 byte. Bytes after the
        /// last 0x00 are dropped, and two zeros in a row give an empty string. Example with offset
        /// 2: bytes 01 1E 41 00 42 00 43 give ["A", "B"], and the trailing 43 is lost. A null
        /// array, or an offset past the end, gives an empty list.
        /// </summary>
        protected List<String> getSelectionList( byte[] data, int offset )
        {
            List<String> selectionList = new List<string>();
            if (data != null)
            {
                int length = data.Length;
                if (length >= offset)
                {
                    int startOffset = offset;
                    for (int i = offset; i < length; i++)
                    {
                        if (data[i] == 0)
                        {
                            // startOffset never passes i, so elementLength is never negative here
                            // and a zero length yields an empty string.
                            int elementLength = i - startOffset;
                            if (elementLength >= 0)
                            {
                                byte[] element = new byte[elementLength];
                                Array.Copy(data, startOffset, element, 0, elementLength);
                                String selectionString = Encoding.UTF8.GetString(element, 0, element.Length);
                                selectionList.Add(selectionString);
                            }
                            // The next element starts just past the terminator.
                            startOffset = i + 1;
                        }
                    }
                }
            }
            return selectionList;
        }

        /// <summary>
        /// Parses a user selection request laid out as a type byte, a timeout byte and then
        /// zero-terminated strings. The first string becomes the dialog title and the rest become
        /// the choices. No dialog is shown when no choices remain.
        /// </summary>
        protected void processSelectionRequest(byte[] data)
        {
            // Check for minimum length of 3 bytes:
            // User selection type ( 1 byte )
            // Time out ( 1 byte )
            // Zero length string ( 1 byte )
            if ( (data != null) && ( data.Length > 2 ) )
            {
                // User selection type
                byte userSelectionType = data[0];

                // 1 second minimum
                long timeout = data[1] * 1000;

                // String fields follow the header and are delimited by a 0x00 byte
                // Header consists of user selection type and time out value as a UInt8
                List<String> selectionList = getSelectionList( data, 2 );

                // First string is used as a selection list header
                String title = selectionList[0];
                // With the title removed, an index into selectionList is the selection id later
                // sent back to the device.
                selectionList.RemoveAt(0);

                int selectionCount = selectionList.Count;
                if (selectionCount > 0)
                {
                    // Language entries are looked up by their bytes. Entries without a match keep
                    // their original text.
                    if ( userSelectionType == MTEMVDeviceConstants.SELECTION_TYPE_LANGUAGE )
                    {
                        // For a language selection, replace each entry with its language name.
                        for (int i = 0; i < selectionCount; i++)
                        {
                            EMVLanguage emvLanguage = EMVLanguage.GetLanguage( Encoding.UTF8.GetBytes( selectionList[i] ) );
                            if ( emvLanguage != null )
                            {
                                selectionList[i] = emvLanguage.Name;
                            }
                        }
                    }
                    timeout = 10 * 1000; // 10 seconds
                    displayUserSelections(title, selectionList, timeout);
                }
            }
        }

        /// <summary>
        /// Shows the choices in a ContentDialog on the UI thread and reports the outcome to the
        /// device once the dialog closes.
        /// </summary>
        protected async void displayUserSelections(String title, List<String> selectionList, long timeout)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async delegate ()
            {
                // A message dialog holds only three commands, so the choices are listed in a
                // content dialog instead. Picking one closes it.
                ContentDialog dialog = new ContentDialog();
                dialog.Title = title;
                ListView selectionListView = new ListView();
                selectionListView.ItemsSource = selectionList;
                // Hiding on selection change closes the dialog on the first pick. SelectedIndex is
                // read only after ShowAsync completes.
                selectionListView.SelectionChanged += (sender, e) => dialog.Hide();
                dialog.Content = selectionListView;
                dialog.SecondaryButtonText = "Cancel";

                await dialog.ShowAsync();

                // The selection id is the zero-based position in the list after the title was
                // removed. It is returned as a byte, so at most 256 choices can be told apart.
                // Cancel and Escape leave nothing selected and report selection 0.
                if (selectionListView.SelectedIndex >= 0)
                {
                    setUserSelectionResult(MTEMVDeviceConstants.SELECTION_STATUS_COMPLETED, (byte)selectionListView.SelectedIndex);
                }
                else
                {
                    setUserSelectionResult(MTEMVDeviceConstants.SELECTION_STATUS_CANCELLED, 0);
                }
            });
        }

        /// <summary>
        /// Answers an ARQC from the device unless Quick Chip is on or No Response is chosen. The
        /// data is parsed as TLV with a length header, and the serial number from tag DFDF25 is
        /// echoed back. The ARC follows m_emvARCType and the layout follows the device's EMV
        /// message format. Formats other than 0 and 1 leave the response null, so
        /// setAcquirerResponse sends nothing.
        /// </summary>
        protected void ARQCReceived(object sender, byte[] data)
        {
            sendToDisplay("[ARQC Received]");
            sendToDisplay(MTParser.getHexString(data));


            if (isQuickChipEnabled())
            {
                sendToDisplay("** Not sending ARQC response for Quick Chip");
                return;
            }

            // No response
            if (m_emvARCType == 2)
            {
                sendToDisplay("** Not sending ARQC response for No Response");
                return;
            }

            // Parse Device Serial Number from ARQC
            List<Dictionary<string, string>> parsedTLV = MTParser.parseEMVData(data, /*hasLengthHeader*/true, "");
            // A null parse result ends the handler without any response.
            if (parsedTLV != null)
            {
                displayParsedTLV(parsedTLV);

                String snString = MTParser.getTagValue(parsedTLV, "DFDF25");
                byte[] deviceSN = MTParser.getByteArrayFromHexString(snString);

                sendToDisplay("SN Bytes=" + snString);

                byte[] acquirerResponse = null;
                byte[] arc = null;

                if (m_emvARCType == 0)
                {
                    arc = ApprovedARC;
                }
                else if (m_emvARCType == 1)
                {
                    arc = DeclinedARC;
                }
                
                // Format 1 additionally takes the values of tags DFDF54 and DFDF55 from the same
                // ARQC data.
                int messageFormat = m_uwpDemo.getEMVMessageFormat();
                switch (messageFormat)
                {
                    default:
                        break;

                    case 0:
                        acquirerResponse = buildAcquirerResponseFormat0( deviceSN, arc );
                        break;

                    case 1:
                        String macKSNString = MTParser.getTagValue(parsedTLV, "DFDF54");
                        byte[] macKSN = MTParser.getByteArrayFromHexString(macKSNString);

                        String macEncryptionTypeString = MTParser.getTagValue(parsedTLV, "DFDF55");
                        byte[] macEncryptionType = MTParser.getByteArrayFromHexString(macEncryptionTypeString);

                        acquirerResponse = buildAcquirerResponseFormat1( macKSN, macEncryptionType, deviceSN, arc );
                        break;
                }

                setAcquirerResponse( acquirerResponse );
            }
        }

        /// <summary>
        /// Builds a format 0 response: a 2-byte big-endian length, F9 with a 1-byte length, then
        /// tag DFDF25 with the serial number and tag FA holding the ARC. It returns null when there
        /// is no serial number. Example with an 8-byte serial number and a 4-byte ARC: 2+2+4+8+4+4
        /// = 24 bytes, length field 22 (00 16), F9 length 20 (14).
        /// </summary>
        protected byte[] buildAcquirerResponseFormat0( byte[] deviceSN, byte[] arc )
        {
            byte[] acquirerResponse = null;

            int deviceSNLength = 0;
            if (deviceSN != null)
            {
                deviceSNLength = deviceSN.Length;
            }
            if (deviceSNLength > 0)
            {
                // ARQC: Acquirer Response Message Format 0
                // Tags: DFDF25(Max 20) FA0670 04
                byte[] tag1 = new byte[] { 0xDF, 0xDF, 0x25, (byte)deviceSNLength };
                // The length bytes inside tag2 are fixed, so the layout fits a four-byte ARC such
                // as ApprovedARC or DeclinedARC.
                byte[] tag2 = new byte[] { 0xFA, 0x06, 0x70, 0x04 };

                // Static Total Length + DeviceSNLength
                // tag1, tag2

                int totalLength = 2 + 2 + tag1.Length + deviceSNLength + tag2.Length + arc.Length;
                acquirerResponse = new byte[totalLength];

                // Length
                int offset = 0;
                // The leading length excludes its own two bytes.
                totalLength = totalLength - 2;
                acquirerResponse[offset++] = (byte)((totalLength >> 8) & (0xFF));
                acquirerResponse[offset++] = (byte)((totalLength) & (0xFF));

                // data field must be one tagged data field
                totalLength = totalLength - 2;
                acquirerResponse[offset++] = 0xF9;
                acquirerResponse[offset++] = (byte)(totalLength);

                // Tag 1 (Device Serial Number)
                Array.Copy(tag1, 0, acquirerResponse, offset, tag1.Length);
                offset += tag1.Length;

                // Device Serial Number
                Array.Copy(deviceSN, 0, acquirerResponse, offset, deviceSN.Length);
                offset += deviceSN.Length;

                // Tag 2 (ARC)
                Array.Copy(tag2, 0, acquirerResponse, offset, tag2.Length);
                offset += tag2.Length;

                // ARC
                if (arc != null)
                {
                    Array.Copy(arc, 0, acquirerResponse, offset, arc.Length);
                }
            }


            return acquirerResponse;
        }

        /// <summary>
        /// Builds a format 1 response with the same 2-byte length and F9 header. Then come the MAC
        /// KSN, the MAC encryption type, the serial number and the ARC, each behind its own tag.
        /// The size is padded to a multiple of 8 and 4 more bytes are added. Those trailing bytes
        /// stay zero from the allocation.
        /// </summary>
        protected byte[] buildAcquirerResponseFormat1(byte[] macKSN, byte[] macEncryptionType, byte[] deviceSN, byte[] arc)
        {
            byte[] acquirerResponse = null;

            int macKSNLength = 0;
            int macEncryptionTypeLength = 0;
            int deviceSNLength = 0;

            if (macKSN != null)
            {
                macKSNLength = macKSN.Length;
            }

            if (macEncryptionType != null)
            {
                macEncryptionTypeLength = macEncryptionType.Length;
            }

            if (deviceSN != null)
            {
                deviceSNLength = deviceSN.Length;
            }

            // ARQC: Acquirer Response Message Format 1
            // Tags: DFDF54(Var = MAC KSN) DFDF55(var= 6E) DFDF25(Max 20) FA0670 04
            byte[] tag1 = new byte[] { 0xDF, 0xDF, 0x54, (byte)macKSNLength };
            byte[] tag2 = new byte[] { 0xDF, 0xDF, 0x55, (byte)macEncryptionTypeLength };
            byte[] tag3 = new byte[] { 0xDF, 0xDF, 0x25, (byte)deviceSNLength };
            byte[] tag4 = new byte[] { 0xFA, 0x06, 0x70, 0x04 };

            // Static Total Length + macKSNLength + macEncryptionTypeLength + deviceSNLength
            // tag1, tag2, tag3, tag4

            int totalLength = 2 + 2 + tag1.Length + macKSNLength + tag2.Length + macEncryptionTypeLength + tag3.Length + deviceSNLength + tag4.Length + arc.Length;
            // Example: a 10-byte KSN, a 1-byte type, an 8-byte serial number and a 4-byte ARC give
            // totalLength 43. Since 43 % 8 = 3, padLength is 5 and the array holds 43+5+4 = 52
            // bytes. A totalLength that is already a multiple of 8 gets no padding.
            int padLength = 0;
            if ( ( totalLength % 8 ) > 0 )
            {
                padLength = 8 - (totalLength % 8);
            }

            int acquirerResponseLength = totalLength + padLength + 4;
            acquirerResponse = new byte[acquirerResponseLength];

            // Length
            int offset = 0;
            // The header length excludes its own two bytes but includes the padding and the 4
            // extra bytes: 50 (00 32) in the example. The F9 length of 43 - 4 = 39 (27) covers
            // exactly the tagged data that follows.
            acquirerResponse[offset++] = (byte)(((acquirerResponseLength - 2) >> 8) & (0xFF));
            acquirerResponse[offset++] = (byte)(((acquirerResponseLength - 2)) & (0xFF));

            // data field must be one tagged data field
            acquirerResponse[offset++] = 0xF9;
            acquirerResponse[offset++] = (byte)(totalLength - 4);

            // Copy tag1 (Mac KSN)
            Array.Copy(tag1, 0, acquirerResponse, offset, tag1.Length);
            offset += tag1.Length;

            // Copy Mac KSN
            Array.Copy(macKSN, 0, acquirerResponse, offset, macKSN.Length);
            offset += macKSN.Length;

            // Copy tag2 (Mac Encryption Type)
            Array.Copy(tag2, 0, acquirerResponse, offset, tag2.Length);
            offset += tag2.Length;

            // Copy Mac Encryption Type
            Array.Copy(macEncryptionType, 0, acquirerResponse, offset, macEncryptionType.Length);
            offset += macEncryptionType.Length;

            // Copy tag3 (Device Serial Number)
            Array.Copy(tag3, 0, acquirerResponse, offset, tag3.Length);
            offset += tag3.Length;

            // Copy Device Serial Number
            Array.Copy(deviceSN, 0, acquirerResponse, offset, deviceSN.Length);
            offset += deviceSN.Length;

            // Tag 4 (ARC)
            Array.Copy(tag4, 0, acquirerResponse, offset, tag4.Length);
            offset += tag4.Length;

            // ARC
            if (arc != null)
            {
                Array.Copy(arc, 0, acquirerResponse, offset, arc.Length);
            }

            return acquirerResponse;
            
        }

        /// <summary>
        /// Byte 0 flags an online request and the EMV TLV data starts at byte 3, so payloads of
        /// three bytes or fewer only log the label. cvmOnline, read from tag 9F27 in format 0 or
        /// DFDF1A in format 1, decides whether a message appears in MessageTextBox2.
        /// isOnlineRequest decides which message it is.
        /// </summary>
        protected void TransactionResultReceived(object sender, byte[] data)
        {
            sendToDisplay("[Transaction Result]");
            if( ( data != null ) && ( data.Length > 0 ) )
            {
                bool isOnlineRequest = ( data[0] != 0 );

                int dataLength = data.Length - 3;
                if (dataLength > 0)
                {
                    byte[] emvTLVData = new byte[dataLength];
                    System.Array.Copy(data, 3, emvTLVData, 0, dataLength);
                    sendToDisplay("(Parsed Batch Data)");
                    List<Dictionary<string, string>> parsedTLV = MTParser.parseEMVData(emvTLVData, false, "");
                    displayParsedTLV(parsedTLV);

                    byte[] cvmResults = MTParser.getByteArrayFromHexString( MTParser.getTagValue(parsedTLV, "9f27") );
                    bool cvmOnline = false;
                    int messageFormat = m_uwpDemo.getEMVMessageFormat();
                    switch (messageFormat)
                    {
                        default:
                            break;

                        case 0:
                            if (cvmResults != null && cvmResults.Length > 0)
                            {
                                // Check CVM results = Signature
                                if ((cvmResults[0] & 0x40) != 0)
                                {
                                    cvmOnline = true;
                                }
                            }
                            break;

                        case 1:
                            byte[] encryptedBatchCVM = MTParser.getByteArrayFromHexString(MTParser.getTagValue(parsedTLV, "dfdf1a"));
                            if (encryptedBatchCVM != null && encryptedBatchCVM.Length > 0)
                            {
                                // In format 1 the check is for a first byte of exactly 0x00.
                                if (encryptedBatchCVM[0] == 0x00)
                                {
                                    cvmOnline = true;
                                }
                            }
                            break;
                    }

                    if (cvmOnline)
                    {
                        if (isOnlineRequest)
                        {
                            displayMessage2("( Signature Required )");
                        }
                        else
                        {
                            displayMessage2("( No Signature Required )");
                        }
                    }
                }
            }
        }

        protected void EMVCommandResultReceived(object sender, byte[] data)
        {
            sendToDisplay("[EMV Command Result]");
            sendToDisplay(MTParser.getHexString(data));
        }

        /// <summary>
        /// Prints each entry that has both a tag key and a value key as an indented tag=value line;
        /// other entries are skipped.
        /// </summary>
        private void displayParsedTLV(List<Dictionary<string, string>> parsedTLVList)
        {
            if (parsedTLVList != null)
            {
                foreach (var parsedTLV in parsedTLVList)
                {
                    string tag;
                    string value;
                    if (parsedTLV.TryGetValue("tag", out tag) && parsedTLV.TryGetValue("value", out value))
                    {
                        sendToDisplay("  " + tag + "=" + value);
                    }
                }
            }
        }

        /// <summary>
        /// Like the other display helpers, it is async void and marshals to the UI thread, so
        /// device event handlers can call it. The caller does not wait for the change.
        /// </summary>
        private async void clearDisplay()
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
            {
                OutputBlock.Text = "";
            });
        }

        private void clearMessage()
        {
            displayMessage("");
        }

        private void clearMessage2()
        {
            displayMessage2("");
        }

        private async void displayMessage(String message)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
            {
                MessageTextBox.Text = message;
            });
        }

        private async void displayMessage2(String message)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
            {
                MessageTextBox2.Text = message;
            });
        }

        /// <summary>
        /// Appends one line to the log and can be called from any thread; each call queues its own
        /// dispatcher work item. Setting mUpdateScrolling makes the next layout pass scroll to the
        /// bottom.
        /// </summary>
        private async void sendToDisplay(String message)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate ()
            {
                mUpdateScrolling = true;
                OutputBlock.Text += message;
                OutputBlock.Text += Environment.NewLine;

            });
        }

        // Use this method if the UI needs to be initialized with user defined values
        // if user navigated to this page
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Both entering and leaving the page return the buttons to the idle state.
            ResetTheScenarioState();
        }

        // Use this method if the UI needs to be initialized with user defined values
        // if user navigated away from this page
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            ResetTheScenarioState();
        }

        private void OutputBlock_LayoutUpdated( object sender, object e )
        {
            // Display scroll bar every time a new message is displayed so a user knows
            // that there are more informations than it is currently visible.
            if ( mUpdateScrolling )
            {
                mUpdateScrolling = false;
                // The flag is cleared before scrolling, so later layout passes without new text
                // leave the scroll position to the user.
                OutputScrollViewer.ChangeView( null, OutputScrollViewer.ScrollableHeight, null );
            }
        }

        /// <summary>
        /// Formats at most the first 20 bytes of a buffer as hex pairs and adds ... when more bytes
        /// exist. Example: a 25-byte buffer gives 20 pairs followed by ..., and a null buffer gives
        /// No data.
        /// </summary>
        private String GetDataString(IBuffer data)
        {
            StringBuilder dataStringBuilder = new StringBuilder();

            if (data == null)
            {
                dataStringBuilder.Append("No data");
            }
            else
            {
                uint totalByteCount = Math.Min(data.Length, 20);
                DataReader dataReader = DataReader.FromBuffer(data);
                Byte[] byteString = new Byte[totalByteCount];
                dataReader.ReadBytes(byteString);

                for (uint count = 0; count < totalByteCount; count++)
                {
                    dataStringBuilder.AppendFormat("{0:X2} ", byteString[count]);
                }
                if (totalByteCount < data.Length)
                {
                    dataStringBuilder.Append("...");
                }
            }
            return dataStringBuilder.ToString();
        }

        /// <summary>
        /// Returns No data for a null buffer and null otherwise.
        /// </summary>
        private String GetDataLabelString(IBuffer data, uint scanDataType)
        {
            string label = null;
            if (data == null)
            {
                label = "No data";
            }

            return label;
        }

        /// <summary>
        /// Idle state: scan and connect on, and every button that needs a device or a transaction
        /// off.
        /// </summary>
        private void ResetTheScenarioState()
        {
            ScanButton.IsEnabled = true;
            ConnectButton.IsEnabled = true;
            DisconnectButton.IsEnabled = false;
            SendCommandButton.IsEnabled = false;
            EMVStartButton.IsEnabled = false;
            EMVCancelButton.IsEnabled = false;
        }

        /// <summary>
        /// Maps the ConnectionTypeCB index to a connection type: 0 UART, 1 TCP, 2 HID, 3 Network, 4
        /// Bluetooth, 5 BluetoothLE. Index 6, any other index (including -1) and a box not yet
        /// created all give Unknown.
        /// </summary>
        private MTConnectionType getConnectionType()
        {
            MTConnectionType connectionType = MTConnectionType.Unknown;

            if (ConnectionTypeCB != null)
            {
                switch (ConnectionTypeCB.SelectedIndex)
                {
                    case 0:
                        connectionType = MTConnectionType.UART;
                        break;

                    case 1:
                        connectionType = MTConnectionType.TCP;
                        break;

                    case 2:
                        connectionType = MTConnectionType.HID;
                        break;

                    case 3:
                        connectionType = MTConnectionType.Network;
                        break;

                    case 4:
                        connectionType = MTConnectionType.Bluetooth;
                        break;

                    case 5:
                        connectionType = MTConnectionType.BluetoothLE;
                        break;

                    case 6:
                        connectionType = MTConnectionType.Unknown;
                        break;

                    default:
                        connectionType = MTConnectionType.Unknown;
                        break;
                }
            }

            return connectionType;
        }

        /// <summary>
        /// Returns the selected device's address, or an empty string when nothing is selected or
        /// the item is not an MTDeviceInformation. It never returns null.
        /// </summary>
        private String getDeviceAddress()
        {
            MTDeviceInformation deviceInfo = DeviceAddressCB.SelectedItem as MTDeviceInformation;
            String address = "";
            if ( deviceInfo != null )
            {
                address = deviceInfo.Address;
            }

            return address;
        }

        /// <summary>
        /// Same lookup as getDeviceAddress, returning the device Id or an empty string.
        /// </summary>
        private String getDeviceID()
        {
            MTDeviceInformation deviceInfo = DeviceAddressCB.SelectedItem as MTDeviceInformation;
            String deviceId = "";
            if ( deviceInfo != null )
            {
                deviceId= deviceInfo.Id;
            }

            return deviceId;
        }
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            connect();
        }

        /// <summary>
        /// An Unknown connection type is handled as the audio reader: the user confirms in a dialog
        /// first. The chosen command's handler then either opens the device or resets the buttons.
        /// </summary>
        private async void connect()
        {
            m_connectionType = getConnectionType();
            if (m_connectionType == MTConnectionType.Unknown)
            {
                var confirmDlg = new MessageDialog("Please make sure the audio reader is fully plugged into the headset jack and the volume is set to the highest level.");
                confirmDlg.Title = "Connecting Card Reader";
                confirmDlg.Commands.Add(new UICommand("OK", new UICommandInvokedHandler(this.CommandConfirmedHandler)));
                confirmDlg.Commands.Add(new UICommand("Cancel", new UICommandInvokedHandler(this.CommandCancelledHandler)));

                // Set the command that will be invoked by default 
                confirmDlg.DefaultCommandIndex = 1;

                // Set the command to be invoked when escape key is pressed
                confirmDlg.CancelCommandIndex = 1;

                // Show the message dialog
                await confirmDlg.ShowAsync();
            }
            else
            {
                this.openDevice();
            }
        }

        private void CommandConfirmedHandler(IUICommand command)
        {
            this.openDevice();
        }

        private void CommandCancelledHandler(IUICommand command)
        {
            // Cancel: reset the UI state
            this.ResetTheScenarioState();
        }

        /// <summary>
        /// Opens the device chosen in the combo boxes. getDeviceAddress never returns null, so the
        /// address and ID are always passed on, as empty strings when no device is selected. The
        /// outcome arrives later through ConnectionStateChanged.
        /// </summary>
        private void openDevice()
        {
            MTConnectionType connectionType = getConnectionType();
            
            String address = getDeviceAddress();
            String deviceId = getDeviceID();
            if (address != null)
            {
                m_uwpDemo.setAddress(address);
                m_uwpDemo.setDeviceID(deviceId);
            }

            m_uwpDemo.openSCRADevice(connectionType);
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            disconnect();
        }

        /// <summary>
        /// Clears the log and both message boxes together.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            clearDisplay();
            clearMessage();
            clearMessage2();
        }

        /// <summary>
        /// The text is read here on the UI thread because the task body runs on a thread pool
        /// thread, where controls can't be accessed.
        /// </summary>
        private void SendCommandButton_Click(object sender, RoutedEventArgs e)
        {
            // Command must be wrapped because sendCommandToDevice is expecting blocking call
            String command = CommandTextBox.Text;
            Task.Factory.StartNew(() => { sendCommand(command); });
        }

        /// <summary>
        /// Quick Chip makes the ARQC response choice irrelevant, because ARQCReceived returns
        /// before reading it.
        /// </summary>
        private void QuickChipCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ARQCResponseCB.IsEnabled = false;
            m_quickChip = true;
        }

        private void QuickChipCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ARQCResponseCB.IsEnabled = true;
            m_quickChip = false;
        }

        /// <summary>
        /// Order matters: updateCardType copies the check boxes into the fields that
        /// startTransaction reads through getCardTypeValue.
        /// </summary>
        private void EMVStartButton_Click(object sender, RoutedEventArgs e)
        {
            clearDisplay();
            clearMessage();
            clearMessage2();
            updateCardType();
            startTransaction();
        }

        private void EMVCancelButton_Click(object sender, RoutedEventArgs e)
        {
            cancelTransaction();
        }

        private void ARQCResponseCB_SelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        private void EMVGetTerminalConfigButton_Click(object sender, RoutedEventArgs e)
        {
            getTerminalConfiguration();
        }

        private void EMVSetTerminalConfigButton_Click(object sender, RoutedEventArgs e)
        {
            setTerminalConfiguration();
        }

        private void EMVCommitConfigButton_Click(object sender, RoutedEventArgs e)
        {
            commitConfiguration();
        }

        private void SetTime_Click(object sender, RoutedEventArgs e)
        {
            sendSetDateTimeCommand();
        }

        private void SetMSROnButton_Click(object sender, RoutedEventArgs e)
        {
            setMSRPower( true );
        }

        private void SetMSROffButton_Click(object sender, RoutedEventArgs e)
        {
            setMSRPower( false );
        }

        private void GetDeviceInfoButton_Click(object sender, RoutedEventArgs e)
        {
            getDeviceInfo();
        }
        
        /// <summary>
        /// Any state change after closing is reported through ConnectionStateChanged.
        /// </summary>
        private void disconnect()
        {
            sendToDisplay("Disconnect Device");
            m_uwpDemo.closeSCRADevice();
        }
        
        /// <summary>
        /// Builds a set-time command from the local clock. Month, day, hour, minute and second are
        /// written as two hex digits each, followed by a literal 00 and then the year minus 2008 in
        /// hex. For the time part, 14:05:09 becomes 0E0509. The command is sent on a background
        /// task like the other commands.
        /// </summary>
        private void sendSetDateTimeCommand()
        {
            DateTime dt= DateTime.Now;
            int month = dt.Month;
            int day = dt.Day;
            int hour = dt.Hour;
            int min = dt.Minute;
            int sec = dt.Second;
            int year = (dt.Year - 2008);
            String dateStr = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}00{5:X2}",month,day,hour,min,sec,year);
            String command = "491E0000030C00180000000000000000000000000000000000" + dateStr;

            Task.Factory.StartNew(() => { sendCommand(command); });
        }

        /// <summary>
        /// Sends three synchronous commands in sequence on a background task. Each response is
        /// printed under its label before the next command is sent.
        /// </summary>
        private void getDeviceInfo()
        {
            Task.Factory.StartNew(() =>
            {
                String firmwareId = sendCommandSync("000100");
                sendToDisplay("[Firmware ID]");
                sendToDisplay(firmwareId);

                String sn = sendCommandSync("000103");
                sendToDisplay("[Device SN]");
                sendToDisplay(sn);

                String securityLevel = sendCommandSync("1500");
                sendToDisplay("[Security Level]");
                sendToDisplay(securityLevel);
            });
        }

        /// <summary>
        /// Appends 01 for on or 00 for off, giving 580101 or 580100. Unlike the other senders, it
        /// runs on the calling UI thread.
        /// </summary>
        private void setMSRPower(bool state)
        {
            String powerState = "5801";
            powerState += state ? "01" : "00";

            sendCommand(powerState);
        }

        /// <summary>
        /// Logs the command and returns the response string from sendCommandToDeviceSync.
        /// </summary>
        private String sendCommandSync(String command)
        {
            sendToDisplay("[Sending Command]");
            sendToDisplay(command);
            return m_uwpDemo.sendCommandToDeviceSync(command);
        }

        /// <summary>
        /// Logs the command and returns the int result of sendCommandToDevice.
        /// </summary>
        private int sendCommand(String command)
        {
            sendToDisplay("[Sending Command]");
            sendToDisplay(command);
            return m_uwpDemo.sendCommandToDevice(command);
        }

        /// <summary>
        /// Results come back asynchronously through DeviceListReceived.
        /// </summary>
        private void scanDevices( MTConnectionType connectionType )
        {
            if (m_uwpDemo != null)
            {
                m_uwpDemo.requestDeviceList( connectionType );
            }
        }

        /// <summary>
        /// Old entries are cleared before the new scan result arrives.
        /// </summary>
        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear device address combo box
            DeviceAddressCB.Items.Clear();

            MTConnectionType connectionType = getConnectionType();
            scanDevices( connectionType );
        }

        /// <summary>
        /// The null checks cover calls made before DeviceAddressCB has been created. Every change
        /// of connection type clears the list and starts a new scan.
        /// </summary>
        private void ConnectonTypeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clear device address combo box
            if (this.DeviceAddressCB != null)
            {
                if (this.DeviceAddressCB.Items != null)
                {
                    this.DeviceAddressCB.Items.Clear();
                }
            }

            MTConnectionType connectionType = getConnectionType();
            scanDevices( connectionType );
        }

        /// <summary>
        /// Stores the chosen index, which ARQCReceived interprets as 0, 1 or 2.
        /// </summary>
        private void ARQCResponseCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            m_emvARCType = ARQCResponseCB.SelectedIndex;
        }

        /*****************************************************************************
            BEGIN EMV SAMPLE CODE
        *****************************************************************************/
        private bool isQuickChipEnabled()
        {
            return m_quickChip;
        }

        /// <summary>
        /// Each ARC is a complete TLV element, tag 8A with length 2 and two value bytes, and the
        /// two arrays differ only in the last byte. ARQCReceived copies one of them into the
        /// acquirer response.
        /// </summary>
        byte[] ApprovedARC = new byte[] { 0x8A, 0x02, 0x30, 0x30 };
        byte[] DeclinedARC = new byte[] { 0x8A, 0x02, 0x30, 0x35 };

        /// <summary>
        /// Starts an EMV transaction with the timeout from EMVTimeoutCB, the card type mask and a
        /// command type whose 0x80 bit marks Quick Chip. Example: chip only, Quick Chip on and 60
        /// selected give timeout 60, card type 0x02 and command type 0x80.
        /// </summary>
        private void startTransaction()
        {
            if (m_uwpDemo != null)
            {
                sendToDisplay("[Start Transaction]");
                clearMessage();
                clearMessage2();
                byte transTimeout = getEMVTimeoutValue();
                byte transCardType = getCardTypeValue();
                byte transCmdType = 0x00;
                if (isQuickChipEnabled())
                {
                    transCmdType |= 0x80;
                }
                
                m_uwpDemo.startTransaction(transTimeout, transCardType, transCmdType);
            }
        }

        private void cancelTransaction()
        {
            if (m_uwpDemo != null)
            {
                sendToDisplay("[Cancel Transaction]");
                m_uwpDemo.cancelTransaction();
            }
        }

        /// <summary>
        /// An extended command is a command type, a 2-byte length and the data, all in hex. Here
        /// 0003 matches the three bytes of 010F00.
        /// </summary>
        public void getTerminalConfiguration()
        {
            if (m_uwpDemo != null)
            {
                String commandType = "0306";
                String dataLength = "0003";
                String tlvTerminalConfiguration = "010F00";
                sendToDisplay("[Get Terminal Configuration]");
                m_uwpDemo.sendExtendedCommand(commandType + dataLength + tlvTerminalConfiguration);
            }
        }

        public void setTerminalConfiguration()
        {
            if (m_uwpDemo != null)
            {
                String commandType = "0305";
                // 001D (29) matches the 58 hex digits of the data that follows.
                String dataLength = "001D";
                String tlvFirmwareDataEMVConfiguration = "0001010042333039343633303932323135414100FA00000000B75CD164";
                sendToDisplay("[Set Terminal Configuration]");
                m_uwpDemo.sendExtendedCommand(commandType + dataLength + tlvFirmwareDataEMVConfiguration);
            }
        }

        public void commitConfiguration()
        {
            if (m_uwpDemo != null)
            {
                // Commit TLV
                String commandType = "030E";
                // The payload is one byte, so the length is 0001.
                String dataLength = "0001";
                String tlvCommit = "00";
                sendToDisplay("[Commit Configuration]");
                m_uwpDemo.sendExtendedCommand(commandType + dataLength + tlvCommit);
            }
        }

        /// <summary>
        /// Forwards the dialog outcome to the device. Status and selection are logged as decimal
        /// numbers.
        /// </summary>
        public void setUserSelectionResult(byte status, byte selection)
        {
            if (m_uwpDemo != null)
            {
                sendToDisplay("[Sending Selection Result] Status=" + status + " Selection=" + selection);
                m_uwpDemo.setUserSelectionResult(status, selection);
            }
        }

        /// <summary>
        /// A null response, as produced for unsupported message formats or a missing serial number,
        /// is skipped without logging.
        /// </summary>
        public void setAcquirerResponse(byte[] response)
        {
            if (m_uwpDemo != null)
            {
                if (response != null)
                {
                    sendToDisplay("[Sending Acquirer Response]\n" + MTParser.getHexString(response));
                    m_uwpDemo.setAcquirerResponse(response);
                }
            }
        }
        /*****************************************************************************
            END EMV SAMPLE CODE
        *****************************************************************************/
    }
}
