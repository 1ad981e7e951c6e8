namespace FENLAFEN
{
    public enum MTServiceState
    {
        Disconnected, Connecting, Connected
    }
}
