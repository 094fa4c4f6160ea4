// Stand-in for the device parts of Xamarin.Essentials that the app calls (AppInfo, Connectivity).
// The served package throws NotImplementedInReferenceAssemblyException for these off a phone; here
// the running program is the app and the machine stands in for the device.
using System.Reflection;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public static class AppInfo
    {
        static System.Version Version => (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version;

        public static string VersionString => $"{Version.Major}.{Version.Minor}.{Version.Build}";

        public static string BuildString => Version.Revision.ToString();
    }

    public static class Connectivity
    {
        // The stand-in device is on the network of this machine.
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }
}
