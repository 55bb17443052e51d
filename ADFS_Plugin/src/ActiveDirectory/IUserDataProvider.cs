/*
 * Contract for turning a sign-in name into MFA user data.
 */
namespace ADFS_Plugin.ActiveDirectory
{
    public interface IUserDataProvider
    {
        UserData Get(string user);
    }
}
