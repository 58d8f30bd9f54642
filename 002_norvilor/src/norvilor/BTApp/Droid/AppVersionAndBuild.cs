using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.AppVersionAndBuild))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// The version is the head's assembly version: major.minor.build, and the revision as build
    /// number.
    /// </summary>
    public class AppVersionAndBuild : IAppVersionAndBuild
    {
        public string GetVersionNumber() => typeof(AppVersionAndBuild).Assembly.GetName().Version.ToString(3);

        public string GetBuildNumber() => typeof(AppVersionAndBuild).Assembly.GetName().Version.Revision.ToString();
    }
}
