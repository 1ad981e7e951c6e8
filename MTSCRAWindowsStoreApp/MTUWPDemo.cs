/*
 * Drives a card reader for the page. openSCRADevice picks a service by connection type, wires its
 * callbacks to private handlers and connects. Those handlers track the connection state, store the
 * last swipe, complete a pending synchronous command and reassemble chunked extended messages into
 * EMV notifications. Outgoing commands arrive as hex text and are converted to bytes, and extended
 * and EMV commands are split into numbered 0x49 chunks. Calls that need a reader act only while
 * the service's last reported state is Connected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FENLAFEN;
using FENLAFEN.Audio;

namespace MTSCRAWindowsStoreApp
{
    /// <summary>
    /// The app's link between MainPage and the library: opens the reader service for a connection
    /// type, sends commands, and turns what the reader sends into the page's events. Events may be
    /// raised on any thread.
    /// </summary>
    public class MTUWPDemo
    {
        /// <summary>
        /// sendDataSync waits this long for a command response, then returns "".
        /// </summary>
        private const int SYNC_RESPONSE_TIMEOUT_MS = 3000;
        private const byte EXTENDED_COMMAND = 0x49;
        /// <summary>
        /// With the 2-byte offset added, a full chunk's length byte is 58.
        /// </summary>
        private const int EXTENDED_CHUNK_SIZE = 56;

        public delegate void DeviceListHandler(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList);
        public delegate void ConnectionStateHandler(object sender, MTConnectionState state);
        public delegate void CardDataStateHandler(object sender, MTCardDataState state);
        public delegate void CardDataHandler(object sender, IMTCardData cardData);
        public delegate void DeviceResponseHandler(object sender, String data);
        public delegate void DeviceExtendedResponseHandler(object sender, String data);
        public delegate void TransactionStatusHandler(object sender, byte[] data);
        public delegate void DisplayMessageRequestHandler(object sender, byte[] data);
        public delegate void UserSelectionRequestHandler(object sender, byte[] data);
        public delegate void ARQCReceivedHandler(object sender, byte[] data);
        public delegate void TransactionResultHandler(object sender, byte[] data);
        public delegate void EMVCommandResultHandler(object sender, byte[] data);

        public event DeviceListHandler DeviceListReceived;
        public event ConnectionStateHandler ConnectionStateChanged;
        public event CardDataStateHandler CardDataStateChanged;
        public event CardDataHandler CardDataReceived;
        public event DeviceResponseHandler DeviceResponseReceived;
        public event DeviceExtendedResponseHandler DeviceExtendedResponseReceived;
        public event TransactionStatusHandler TransactionStatusReceived;
        public event DisplayMessageRequestHandler DisplayMessageRequestReceived;
        public event UserSelectionRequestHandler UserSelectionRequestReceived;
        public event ARQCReceivedHandler ARQCReceived;
        public event TransactionResultHandler TransactionResultReceived;
        public event EMVCommandResultHandler EMVCommandResultReceived;

        private MTBaseService m_service;
        /// <summary>
        /// Holds the service's last reported state; getOpenService and closeSCRADevice decide on
        /// it.
        /// </summary>
        private MTServiceState m_serviceState = MTServiceState.Disconnected;
        /// <summary>
        /// Copied into each newly created service, so it must be set before openSCRADevice.
        /// </summary>
        private String m_address = "";
        private String m_deviceID = "";
        /// <summary>
        /// The last swipe. It survives reconnects because openSCRADevice does not clear it.
        /// </summary>
        private IMTCardData m_cardData;
        private object m_syncLock = new object();
        /// <summary>
        /// Filled while sendDataSync waits. onCommandData takes and clears it in one step, so
        /// exactly one response completes it.
        /// </summary>
        private TaskCompletionSource<byte[]> m_syncResponse;
        /// <summary>
        /// The bytes of the extended message being reassembled; null when no message is in
        /// progress.
        /// </summary>
        private List<byte> m_extendedMessage;
        /// <summary>
        /// Reset to 0 by every openSCRADevice.
        /// </summary>
        private int m_emvMessageFormat;

        public String getSDKInfo()
        {
            // Reports the name and version of the assembly that defines MTBaseService.
            AssemblyName assemblyName = typeof(MTBaseService).GetTypeInfo().Assembly.GetName();
            return assemblyName.Name + " " + assemblyName.Version;
        }

        public void requestDeviceList(MTConnectionType connectionType)
        {
            // Only USB and HID are enumerated; other types never raise DeviceListReceived.
            if (connectionType == MTConnectionType.USB || connectionType == MTConnectionType.HID)
            {
                MTHIDServicePCL.requestDeviceList((type, deviceList) => DeviceListReceived?.Invoke(this, type, deviceList));
            }
        }

        public void setAddress(String address)
        {
            m_address = address;
        }

        public void setDeviceID(String deviceID)
        {
            m_deviceID = deviceID;
        }

        /// <summary>
        /// USB HID opens the HID service, Unknown the headset-jack (audio) service. The other
        /// connection types have no transport, so opening one gives Disconnected.
        /// </summary>
        public void openSCRADevice(MTConnectionType connectionType)
        {
            // Disconnects the previous service only if its last reported state was not
            // Disconnected; otherwise that service is simply replaced.
            closeSCRADevice();

            // Clears per-connection state so a half-built message or the ARQC format flag does not
            // carry over to the new reader.
            m_emvMessageFormat = 0;
            m_extendedMessage = null;
            m_service = null;
            if (connectionType == MTConnectionType.USB || connectionType == MTConnectionType.HID)
            {
                m_service = new MTHIDServicePCL();
            }
            else if (connectionType == MTConnectionType.Unknown)
            {
                m_service = new MTAudioService();
            }

            // Other connection types report Disconnected at once. m_service stays null, so later
            // commands return 1.
            if (m_service == null)
            {
                ConnectionStateChanged?.Invoke(this, MTConnectionState.Disconnected);
                return;
            }

            // Every callback is wired before connect, so state reports made during connect, such
            // as a failed open, reach onServiceState.
            m_service.m_address = m_address;
            m_service.m_stateHandler = onServiceState;
            m_service.m_commandDataHandler = onCommandData;
            m_service.m_cardDataHandler = onCardData;
            m_service.m_cardDataStateHandler = state => CardDataStateChanged?.Invoke(this, state);
            m_service.m_deviceDataHandler = onDeviceData;
            m_service.connect();
        }

        public void closeSCRADevice()
        {
            // A close after Disconnected has been reported does not call disconnect again.
            if (m_service != null && m_serviceState != MTServiceState.Disconnected)
            {
                m_service.disconnect();
            }
        }

        public MTDeviceFeatures getDeviceFeatures()
        {
            MTBaseService service = getOpenService();
            // Without a connected reader this returns a feature set with every flag false.
            return service != null ? service.getDeviceFeatures() : new MTDeviceFeatures();
        }

        public bool isDeviceOEM()
        {
            return false;
        }

        public bool isDeviceEMV()
        {
            MTBaseService service = getOpenService();
            return service != null && service.isServiceEMV();
        }

        public String getPowerManagementValue()
        {
            MTBaseService service = getOpenService();
            return service != null ? service.getDevicePMValue() : "";
        }

        /// <summary>
        /// Returns 0 once the command is sent, and non-zero, sending nothing, when no reader is
        /// connected or the text is empty or not hex. The response comes as DeviceResponseReceived.
        /// </summary>
        public int sendCommandToDevice(String command)
        {
            return sendData(getCommandBytes(command));
        }

        /// <summary>
        /// Sends the command and returns the reader's next command response as hex, or "" when
        /// nothing was sent or no response came in time. Blocks, so not for the UI thread.
        /// </summary>
        public String sendCommandToDeviceSync(String command)
        {
            return sendDataSync(getCommandBytes(command));
        }

        public int sendExtendedCommand(String command)
        {
            return sendExtendedData(getCommandBytes(command));
        }

        public String getCardData()
        {
            // Hex of the last swipe's raw bytes, or "" before any swipe.
            return m_cardData != null ? MTParser.getHexString(m_cardData.Data) : "";
        }

        public String getCardInfo()
        {
            // Before any swipe, parsing an empty buffer supplies empty fields, so the text still
            // lists every key.
            IMTCardData cardData = m_cardData ?? new MTCardData(new byte[0]);
            return "Track1=" + cardData.Track1 + "\nTrack2=" + cardData.Track2 + "\nTrack3=" + cardData.Track3
                + "\nPAN=" + cardData.PAN + "\nName=" + cardData.Name + "\nExpiration=" + cardData.Expiration;
        }

        public int startTransaction(byte timeout, byte cardType, byte option)
        {
            // Goes out as 03 81 00 03 followed by timeout, cardType and option, which is 7 bytes.
            // That fits in one chunk: 49 09 00 00 plus those 7 bytes.
            return sendEMVCommand(MTEMVDeviceConstants.COMMAND_START_TRANSACTION, new byte[] { timeout, cardType, option });
        }

        public int cancelTransaction()
        {
            // An empty body still carries its zero length, so the command bytes are 03 82 00 00.
            return sendEMVCommand(MTEMVDeviceConstants.COMMAND_CANCEL_TRANSACTION, new byte[0]);
        }

        public int setUserSelectionResult(byte status, byte selection)
        {
            return sendEMVCommand(MTEMVDeviceConstants.COMMAND_SET_USER_SELECTION_RESULT, new byte[] { status, selection });
        }

        /// <summary>
        /// The response already begins with its own two-byte length, so it follows the code as it is.
        /// </summary>
        public int setAcquirerResponse(byte[] response)
        {
            return sendEMVMessage(MTEMVDeviceConstants.COMMAND_SET_ACQUIRER_RESPONSE, response);
        }

        /// <summary>
        /// 1 once an ARQC holding the MAC KSN (DFDF54) has arrived on this connection, else 0.
        /// </summary>
        public int getEMVMessageFormat()
        {
            return m_emvMessageFormat;
        }

        private MTBaseService getOpenService()
        {
            // Both Connecting and Disconnected count as having no reader.
            return m_serviceState == MTServiceState.Connected ? m_service : null;
        }

        private static byte[] getCommandBytes(String command)
        {
            // Any exception from decoding becomes null, which the send methods turn into 1 or "".
            try
            {
                return MTParser.getByteArrayFromHexString(command);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private int sendData(byte[] data)
        {
            MTBaseService service = getOpenService();
            if (service == null || data == null || data.Length == 0)
            {
                return 1;
            }
            // A return of 0 only means the service was handed the bytes; the reader's reply comes
            // later through onCommandData.
            service.sendData(data);
            return 0;
        }

        private String sendDataSync(byte[] data)
        {
            // The lock lets only one synchronous command run at a time, so a single
            // pending-response slot is enough. A second caller blocks until the first gets its
            // reply or times out.
            lock (m_syncLock)
            {
                TaskCompletionSource<byte[]> syncResponse = new TaskCompletionSource<byte[]>();
                // The slot is filled before sending, so a reply that arrives before Wait starts is
                // still captured.
                m_syncResponse = syncResponse;
                String response = "";
                // If sending fails, the wait is skipped and "" is returned at once.
                if (sendData(data) == 0 && syncResponse.Task.Wait(SYNC_RESPONSE_TIMEOUT_MS))
                {
                    response = MTParser.getHexString(syncResponse.Task.Result);
                }
                // After a timeout this clears the slot, so a late reply is raised through
                // DeviceResponseReceived instead.
                m_syncResponse = null;
                return response;
            }
        }

        /// <summary>
        /// An extended command [code 2][length 2][data] goes as regular commands 0x49, each
        /// [0x49][2 + n][offset 2] + n bytes of it from that offset, n at most 56. Each chunk but
        /// the last waits for its response, so that the chunks reach the reader in order.
        /// </summary>
        private int sendExtendedData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return 1;
            }
            int offset = 0;
            // Example: 130 bytes go as waited-on chunks at offsets 0 and 56, then a last chunk of
            // 18 bytes at offset 112. Exactly 56 bytes go as a single chunk.
            while (data.Length - offset > EXTENDED_CHUNK_SIZE)
            {
                // The return value reflects only the last chunk's send.
                sendDataSync(getExtendedChunk(data, offset, EXTENDED_CHUNK_SIZE));
                offset += EXTENDED_CHUNK_SIZE;
            }
            return sendData(getExtendedChunk(data, offset, data.Length - offset));
        }

        private static byte[] getExtendedChunk(byte[] data, int offset, int length)
        {
            byte[] chunk = new byte[4 + length];
            chunk[0] = EXTENDED_COMMAND;
            // The length byte counts the offset and the data, but not itself or the command byte,
            // so 56 data bytes give 58.
            chunk[1] = (byte)(2 + length);
            // The offset is big-endian, high byte first; offset 112 gives 00 70.
            chunk[2] = (byte)(offset >> 8);
            chunk[3] = (byte)offset;
            Array.Copy(data, offset, chunk, 4, length);
            return chunk;
        }

        private int sendEMVCommand(UInt16 code, byte[] data)
        {
            // Prefixes the body with its big-endian 2-byte length; a 3-byte body gets 00 03.
            byte[] message = new byte[2 + data.Length];
            message[0] = (byte)(data.Length >> 8);
            message[1] = (byte)data.Length;
            Array.Copy(data, 0, message, 2, data.Length);
            return sendEMVMessage(code, message);
        }

        // The extended command [code 2] + the message, which begins with its own 2-byte length.
        private int sendEMVMessage(UInt16 code, byte[] message)
        {
            byte[] command = new byte[2 + message.Length];
            command[0] = (byte)(code >> 8);
            command[1] = (byte)code;
            Array.Copy(message, 0, command, 2, message.Length);
            return sendExtendedData(command);
        }

        private void onServiceState(MTServiceState state)
        {
            m_serviceState = state;
            switch (state)
            {
                case MTServiceState.Connecting:
                    ConnectionStateChanged?.Invoke(this, MTConnectionState.Connecting);
                    break;

                case MTServiceState.Connected:
                    ConnectionStateChanged?.Invoke(this, MTConnectionState.Connected);
                    // Connected is reported to the page twice, first as Connected and then as
                    // Available.
                    ConnectionStateChanged?.Invoke(this, MTConnectionState.Available);
                    break;

                case MTServiceState.Disconnected:
                    ConnectionStateChanged?.Invoke(this, MTConnectionState.Disconnected);
                    break;
            }
        }

        private void onCommandData(byte[] data)
        {
            // Only one response can claim a waiting sendDataSync, even when several arrive
            // together; the others are raised as hex through the event.
            TaskCompletionSource<byte[]> syncResponse = Interlocked.Exchange(ref m_syncResponse, null);
            if (syncResponse != null)
            {
                syncResponse.TrySetResult(data);
            }
            else
            {
                DeviceResponseReceived?.Invoke(this, MTParser.getHexString(data));
            }
        }

        private void onCardData(byte[] data)
        {
            // The stored card data is replaced before either event fires, so handlers can already
            // call getCardData or getCardInfo.
            m_cardData = new MTCardData(data);
            CardDataStateChanged?.Invoke(this, MTCardDataState.Ready);
            CardDataReceived?.Invoke(this, m_cardData);
        }

        /// <summary>
        /// Collects an extended message from chunks [offset 2] + bytes. Offset 0 starts a message
        /// [code 2][length 2][data]; a chunk at any offset but the count collected drops it.
        /// </summary>
        private void onDeviceData(byte[] data)
        {
            // A chunk too short to hold an offset is ignored and leaves any message in progress
            // untouched.
            if (data.Length < 2)
            {
                return;
            }
            int offset = (data[0] << 8) | data[1];
            if (offset == 0)
            {
                // Offset 0 always restarts reassembly and drops any partial message.
                m_extendedMessage = new List<byte>();
            }
            else if (m_extendedMessage == null || offset != m_extendedMessage.Count)
            {
                // The collection stays null until the next offset-0 chunk, so every later chunk of
                // this message is dropped too.
                m_extendedMessage = null;
                return;
            }
            m_extendedMessage.AddRange(new ArraySegment<byte>(data, 2, data.Length - 2));

            // Example: chunks [00 00][03 91 00 05 a b] and [00 06][c d e] build 03 91 00 05 a b c
            // d e. The header length of 5 is met after the second chunk, so those 9 bytes are
            // passed on, and any bytes beyond 4 + length are discarded.
            if (m_extendedMessage.Count >= 4)
            {
                int length = (m_extendedMessage[2] << 8) | m_extendedMessage[3];
                if (m_extendedMessage.Count >= 4 + length)
                {
                    byte[] message = m_extendedMessage.GetRange(0, 4 + length).ToArray();
                    m_extendedMessage = null;
                    onExtendedMessage(message);
                }
            }
        }

        private void onExtendedMessage(byte[] message)
        {
            // The events receive the data without the code and the two length bytes.
            UInt16 code = (UInt16)((message[0] << 8) | message[1]);
            byte[] data = new byte[message.Length - 4];
            Array.Copy(message, 4, data, 0, data.Length);
            switch (code)
            {
                case MTEMVDeviceConstants.NOTIFICATION_TRANSACTION_STATUS:
                    TransactionStatusReceived?.Invoke(this, data);
                    break;

                case MTEMVDeviceConstants.NOTIFICATION_DISPLAY_MESSAGE_REQUEST:
                    DisplayMessageRequestReceived?.Invoke(this, data);
                    break;

                case MTEMVDeviceConstants.NOTIFICATION_USER_SELECTION_REQUEST:
                    UserSelectionRequestReceived?.Invoke(this, data);
                    break;

                case MTEMVDeviceConstants.NOTIFICATION_ARQC_RECEIVED:
                    // Parses the data with its 2-byte length header. A non-empty DFDF54 value sets
                    // format 1 for the rest of this connection.
                    if (MTParser.getTagValue(MTParser.parseEMVData(data, true, ""), "DFDF54") != "")
                    {
                        m_emvMessageFormat = 1;
                    }
                    ARQCReceived?.Invoke(this, data);
                    break;

                case MTEMVDeviceConstants.NOTIFICATION_TRANSACTION_RESULT:
                    TransactionResultReceived?.Invoke(this, data);
                    break;

                case MTEMVDeviceConstants.NOTIFICATION_EMV_COMMAND_RESULT:
                    EMVCommandResultReceived?.Invoke(this, data);
                    break;

                default:
                    // Unknown codes are raised whole as hex, code and length included.
                    DeviceExtendedResponseReceived?.Invoke(this, MTParser.getHexString(message));
                    break;
            }
        }
    }
}
