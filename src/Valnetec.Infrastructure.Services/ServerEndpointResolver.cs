namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Builds account-server addresses. With no configured base the built-in host is used, which
/// UserAccountService recognises to try its backup host.
/// </summary>
public static class ServerEndpointResolver
{
    private const string DefaultBaseUrl = "https://valnetec.example/";

    /// <summary>
    /// The base gets the same checks as the licence server (a trailing slash so relative paths
    /// append, HTTPS, plain HTTP only for loopback), then the relative path and query are added.
    /// </summary>
    public static Uri CreateUri(string relativePathAndQuery, string? serverBaseUrl) =>
        new(LicensingService.ValidateServer(
                string.IsNullOrWhiteSpace(serverBaseUrl) ? DefaultBaseUrl : serverBaseUrl.Trim()),
            relativePathAndQuery);
}
