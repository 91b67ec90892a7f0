/*
 * Windows credential provider account options, choosing whether an empty local or connected tile
 * appears.
 */
namespace SelvoTo.Interop
{
    public enum CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS
    {
        CPAO_NONE,
        CPAO_EMPTY_LOCAL,
        CPAO_EMPTY_CONNECTED
    }
}
