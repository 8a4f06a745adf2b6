/*
 * Points every outgoing https request at a stand-in server when AURORA_REDIRECT_ROOT is set:
 * https://HOST/PATH?QUERY becomes ROOT/HOST/PATH?QUERY. Unset, requests go out unchanged.
 */
namespace Aurora.Core;

public sealed class RedirectHandler : DelegatingHandler
{
    public const string EnvironmentVariable = "AURORA_REDIRECT_ROOT";

    public RedirectHandler() : base(new HttpClientHandler()) { }

    /// <summary>按环境变量改写地址；未设置或不是 https 时原样返回。</summary>
    public static Uri Rewrite(Uri uri)
    {
        var root = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(root) || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
            return uri;
        return new Uri(root.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri)
            request.RequestUri = Rewrite(uri);
        return base.SendAsync(request, cancellationToken);
    }
}
