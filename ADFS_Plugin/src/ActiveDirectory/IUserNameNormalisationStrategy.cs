/*
 * Contract for reducing a login name to the form used for lookups.
 */
namespace ADFS_Plugin.ActiveDirectory
{
    public interface IUserNameNormalisationStrategy
    {
        string Normalise(string name);
    }
}
