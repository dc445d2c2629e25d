using System.Net.NetworkInformation;

namespace FileExplorer
{
    /// <summary>
    /// Tells whether the machine has a network connection up, without sending anything, so callers
    /// can stop retrying online storages while offline.
    /// </summary>
    internal static class InternetAccessChecker
    {
        public static bool HasInternetAccess() => NetworkInterface.GetIsNetworkAvailable();
    }
}
