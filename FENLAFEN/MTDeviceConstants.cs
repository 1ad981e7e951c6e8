/*
 * USB vendor and product identifiers for each reader model. Every model shares the one vendor id
 * and has its own product id, so the product id alone tells the models apart.
 */
using System;

namespace FENLAFEN
{
    public class MTDeviceConstants
    {
        public const UInt16 VID_TELSALIO = 0x1A2B;

        public const UInt16 PID_SWIPE = 0x0011;
        public const UInt16 PID_EMV_SWIPE = 0x0012;
        public const UInt16 PID_AUDIO = 0x0013;
        public const UInt16 PID_EMV = 0x0014;
        public const UInt16 PID_TDYNAMO = 0x0015;
        public const UInt16 PID_KDYNAMO = 0x0016;
        public const UInt16 PID_DYNAWAVE = 0x0017;
        public const UInt16 PID_IDYNAMO6 = 0x0018;
        public const UInt16 PID_ODM_BOOTLOADER = 0x0019;

        // The readers searched for: every model but the bootloader.
        public static readonly UInt16[] PID_SCRA = { PID_SWIPE, PID_EMV_SWIPE, PID_AUDIO, PID_EMV, PID_TDYNAMO, PID_KDYNAMO, PID_DYNAWAVE, PID_IDYNAMO6 };
    }
}
