/*
 * Keeps the signed-in user's access, refresh and identity tokens in memory only, so a restart
 * signs the user out. RefreshTokenAsync trades the refresh token for new tokens at the identity
 * server's token endpoint.
 */
using IdentityModel.Client;
using Microsoft.Extensions.Options;
using Renrenex.CloudPrint.Client.Backend.Helpers;

namespace Renrenex.CloudPrint.Client.Backend;

public class CloudPrintAccessTokenRepository
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly CloudPrintClientOptions _cloudPrintClientOptions;
    private readonly ILogger<CloudPrintAccessTokenRepository> _logger;
    private readonly object _lock = new();

    private string _accessToken;
    private string _refreshToken;
    private string _identityToken;

    public CloudPrintAccessTokenRepository(IHttpClientFactory httpClientFactory,
        IOptions<CloudPrintClientOptions> cloudPrintClientOptions,
        ILogger<CloudPrintAccessTokenRepository> logger)
    {
        _httpClientFactory = httpClientFactory;
        _cloudPrintClientOptions = cloudPrintClientOptions.Value;
        _logger = logger;
    }

    public string GetAccessToken()
    {
        lock (_lock) return _accessToken;
    }

    public string GetIdentityToken()
    {
        lock (_lock) return _identityToken;
    }

    public void SetTokens(string accessToken, string refreshToken, string identityToken)
    {
        lock (_lock)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _identityToken = identityToken;
        }
    }

    public void ClearTokens() => SetTokens(null, null, null);

    /// <summary>
    /// False, with the tokens left as they were, when there is no refresh token or the identity
    /// server refuses it. A refresh that returns no new identity token keeps the old one.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        string refreshToken;
        lock (_lock) refreshToken = _refreshToken;
        if (string.IsNullOrEmpty(refreshToken)) return false;

        using var httpClient = _httpClientFactory.CreateClient();
        var discovery = await AuthenticationHelper.DiscoverIdentityServerAsync(httpClient, _cloudPrintClientOptions.AuthenticationApiUri);
        if (discovery == null) return false;

        var response = await httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
        {
            Address = discovery.TokenEndpoint,
            ClientId = AuthenticationHelper.ClientId,
            RefreshToken = refreshToken
        });
        if (response.IsError)
        {
            _logger.LogWarning("Token refresh failed: {Error} {Description}", response.Error, response.ErrorDescription);
            return false;
        }

        SetTokens(response.AccessToken, response.RefreshToken ?? refreshToken, response.IdentityToken ?? GetIdentityToken());
        return true;
    }
}
