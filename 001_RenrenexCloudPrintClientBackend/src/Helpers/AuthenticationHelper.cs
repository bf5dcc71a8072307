using System.Diagnostics;
using IdentityModel.Client;

namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    /// <summary>
    /// The sign-in client's id, discovery of the identity server, and opening a URL in the user's
    /// browser.
    /// </summary>
    public static class AuthenticationHelper {
        public const string ClientId = "cloud-print-client";

        /// <summary>
        /// Null when the discovery document cannot be fetched or read.
        /// </summary>
        public static async Task<DiscoveryDocumentResponse> DiscoverIdentityServerAsync(HttpClient httpClient, string authority) {
            var discovery = await httpClient.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest {
                Address = authority
            });
            return discovery.IsError ? null : discovery;
        }

        /// <summary>
        /// Throws when no browser can be started, or when the URL is missing.
        /// </summary>
        public static void OpenUrl(string url) {
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("No URL to open", nameof(url));
            var startInfo = OperatingSystem.IsWindows() ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { url } };
            Process.Start(startInfo);
        }
    }
}
