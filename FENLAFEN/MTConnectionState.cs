/*
 * Connection states seen by the page; MTUWPDemo sends Available right after Connected.
 */
namespace FENLAFEN
{
    public enum MTConnectionState
    {
        Disconnected, Connecting, Connected, Available, UpdatingFirmware
    }
}
