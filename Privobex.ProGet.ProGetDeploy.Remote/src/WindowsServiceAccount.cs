/*
 * Enumerates three built-in Windows accounts for choosing a service identity.
 */
namespace Privobex.ProGet.ProGetDeploy.Remote
{
    public enum WindowsServiceAccount
    {
        LocalSystem,
        LocalService,
        NetworkService
    }
}
