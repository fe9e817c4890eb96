/*
 * Enumerates the modem states. None is listed first, so it has the value zero, the default.
 */
namespace NimbusConfigurator
{
    public enum ModemStatus
    {
        None,
        AuthenticateWait,
        Idle,
        ResponseWait
    }
}
