// Stand-in for the utility library of the maker of the host application, which is not
// available here: only the members that the provider calls.
using System;
using System.Net.NetworkInformation;

namespace Cyrofen.Utilities
{
    public static class FileUtils
    {
        /// <summary>
        /// True for an absolute http or https address; false for relative paths,
        /// "//host/..." addresses, file paths and names without a scheme.
        /// </summary>
        public static bool IsWebAddress(string path)
        {
            Uri uri;
            if (!Uri.TryCreate(path, UriKind.Absolute, out uri))
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
    }

    public class InternetMonitor
    {
        private static readonly InternetMonitor m_Instance = new InternetMonitor();

        private InternetMonitor()
        {
        }

        public static InternetMonitor GetInstance()
        {
            return m_Instance;
        }

        public bool IsInternetConnected
        {
            get
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }
    }
}
