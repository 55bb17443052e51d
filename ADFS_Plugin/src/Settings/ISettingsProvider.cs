/*
 * Contract for loading ApplicationSettings from wherever the implementation keeps them.
 */
namespace ADFS_Plugin.Settings
{
    public interface ISettingsProvider
    {
        ApplicationSettings LoadSettings();
    }
}
