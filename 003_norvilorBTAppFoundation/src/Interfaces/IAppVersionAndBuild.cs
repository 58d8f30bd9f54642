/*
 * Reports the app's version number and build number as strings.
 */
namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface IAppVersionAndBuild
    {
        string GetVersionNumber();
        string GetBuildNumber();
    }
}
