/*
 * Codes for the EMV exchange. The two-byte notification and command codes head each extended
 * message, and the selection constants are argument values for setUserSelectionResult.
 */
using System;

namespace FENLAFEN
{
    public class MTEMVDeviceConstants
    {
        public const byte SELECTION_TYPE_LANGUAGE = 0x01;

        /// <summary>
        /// Status byte passed as the first argument of setUserSelectionResult.
        /// </summary>
        public const byte SELECTION_STATUS_COMPLETED = 0x00;
        public const byte SELECTION_STATUS_CANCELLED = 0x01;

        // Extended notifications, reader to host.
        public const UInt16 NOTIFICATION_TRANSACTION_STATUS = 0x0391;
        public const UInt16 NOTIFICATION_DISPLAY_MESSAGE_REQUEST = 0x0392;
        public const UInt16 NOTIFICATION_USER_SELECTION_REQUEST = 0x0393;
        public const UInt16 NOTIFICATION_ARQC_RECEIVED = 0x0394;
        public const UInt16 NOTIFICATION_TRANSACTION_RESULT = 0x0395;
        public const UInt16 NOTIFICATION_EMV_COMMAND_RESULT = 0x0396;

        // Extended commands, host to reader.
        public const UInt16 COMMAND_START_TRANSACTION = 0x0381;
        public const UInt16 COMMAND_CANCEL_TRANSACTION = 0x0382;
        public const UInt16 COMMAND_SET_USER_SELECTION_RESULT = 0x0383;
        public const UInt16 COMMAND_SET_ACQUIRER_RESPONSE = 0x0384;
    }
}
