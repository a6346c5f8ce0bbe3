using PrisaRix.ExtApi;

namespace PrisaRix.Core {
    public static class NetworkUtils {
        /// <summary>
        /// The network state for the service log.
        /// </summary>
        public static string GetInternetStateDescription() {
            if (!NetworkUtilsApi.IsNetworkConnected())
                return "Not connected";
            return NetworkUtilsApi.NetworkConnectionIsWwan() ? "Connected (mobile broadband)" : "Connected";
        }
    }
}
