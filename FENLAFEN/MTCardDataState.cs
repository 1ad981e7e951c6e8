/*
 * Card-data progress: None when a swipe starts, then Ready or Error.
 */
namespace FENLAFEN
{
    public enum MTCardDataState
    {
        None, Ready, Error
    }
}
