/*
 * Requested transports; MTUWPDemo opens a reader only for USB, HID and Unknown.
 */
namespace FENLAFEN
{
    public enum MTConnectionType
    {
        Unknown, USB, UART, TCP, HID, Network, Bluetooth, BluetoothLE
    }
}
