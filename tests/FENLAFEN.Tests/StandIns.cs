/*
 * Test helpers: plug a HID reader under a fresh device path, fail a test unless a condition turns
 * true within a time limit, and turn hex text into bytes.
 */
using System;
using System.Threading;
using FENLAFEN;
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

namespace FENLAFEN.Tests
{
    // The stand-ins keep shared state, so every test class joins this collection and none runs in
    // parallel with another.
    [CollectionDefinition("StandIns", DisableParallelization = true)]
    public class StandInsCollection
    {
    }

    internal static class StandIns
    {
        public const int WAIT_MS = 5000;

        public static HidReader plugReader(UInt16 pid)
        {
            // The vendor and product IDs go in as four hex digits and a new GUID ends the path, so
            // each call gives a distinct ID.
            string id = string.Format("\\\\?\\HID#VID_{0:X4}&PID_{1:X4}#{2}", MTDeviceConstants.VID_TELSALIO, pid, Guid.NewGuid().ToString("N"));
            return HidReader.plug(id, "Card Reader", MTDeviceConstants.VID_TELSALIO, pid);
        }

        public static void waitUntil(Func<bool> condition)
        {
            // SpinUntil returns false once WAIT_MS (5000 ms) passes without the condition, which
            // fails the test with "timed out".
            Assert.True(SpinWait.SpinUntil(condition, WAIT_MS), "timed out");
        }

        public static byte[] bytes(string hex)
        {
            // For example "0A10" gives {0x0A, 0x10}; odd length or non-hex characters throw
            // FormatException.
            return Convert.FromHexString(hex);
        }
    }
}
