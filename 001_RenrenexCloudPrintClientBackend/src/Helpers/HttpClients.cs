/*
 * Holds the name under which a client is requested from IHttpClientFactory.
 */
namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    public static class HttpClients {
        public const string WithAuthorizationAndRetry = "WithAuthorizationAndRetry";
    }
}
