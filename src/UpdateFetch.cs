/*
 * Describes the states an updater reports, fetches the version record over HTTP, and decides
 * whether the network may be used at all. Fetch builds a new client and request on every call,
 * then returns the body only for a 200 response. The client uses a short connect timeout, a longer
 * overall timeout and a 16 KB cap on the response body. UpdateCheck's result comes from the
 * platform and environment flags unless an override has been set.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace FenneFen;

/// <summary>
/// States an in-app updater moves through. Downloading carries no percentage:
/// the fetch only pulls the tiny version.json, nothing big enough to report progress.
/// </summary>
public abstract record UpdateNoticeKind
{
    public sealed record Available(UpdateRelease Release) : UpdateNoticeKind;
    public sealed record Downloading(UpdateRelease Release) : UpdateNoticeKind;
    public sealed record Ready(UpdateRelease Release) : UpdateNoticeKind;
    public sealed record UpToDate(AppVersion Version) : UpdateNoticeKind;
    public sealed record Failed() : UpdateNoticeKind;
}

/// <summary>
/// Fetches the release record from the update server. No cleanup needed: each
/// call makes its own client and request.
/// </summary>
public sealed class HttpUpdateFetcher : IUpdateFetching
{
    /// <summary>
    /// Used only as the handler's ConnectTimeout, so it limits connection setup; ResourceTimeout
    /// limits the whole request through client.Timeout.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(12);

    public string Url { get; init; } = "https://updates.example/version.json";

    public static HttpClient MakeClient()
    {
        HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = RequestTimeout,
            UseCookies = false,
            Credentials = null,
            PreAuthenticate = false,
            AutomaticDecompression = DecompressionMethods.None,
        });
        client.Timeout = ResourceTimeout;
        // A buffered response body over 16384 bytes fails the send with an exception instead of
        // being kept in memory.
        client.MaxResponseContentBufferSize = 16 * 1024;
        return client;
    }

    public HttpRequestMessage MakeRequest()
    {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Asks any cache on the way to check with the server first, so an old version record is
        // not returned.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return request;
    }

    /// <summary>
    /// Bytes of the response if the server answered 200; any other status or
    /// losing the network surfaces as an exception out of here.
    /// </summary>
    public async Task<byte[]> Fetch()
    {
        using HttpClient client = MakeClient();
        using HttpRequestMessage request = MakeRequest();
        using HttpResponseMessage response = await client.SendAsync(request);
        // Only 200 is accepted, so a 204 with no body also throws.
        if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Bad server response");
        return await response.Content.ReadAsByteArrayAsync();
    }
}

/// <summary>
/// Decides whether the updater may reach the network.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Windows outside tests and demo mode gives true; any one of those conditions failing gives
    /// false.
    /// </summary>
    public static bool MayReachNetworkFor(bool isWindows, bool isTest, bool isDemo) =>
        isWindows && !isTest && !isDemo;

    /// <summary>
    /// Null means no override; true or false replaces the computed answer entirely, so true allows
    /// the network even in tests.
    /// </summary>
    internal static bool? NetworkOverride { get; set; }

    /// <summary>A loopback feed named by the override may be reached on any system.</summary>
    public static bool MayReachNetwork =>
        NetworkOverride ?? (UpdateFeed.TestFeed() != null
            || MayReachNetworkFor(OperatingSystem.IsWindows(), AppEnvironment.IsTest, AppEnvironment.IsDemo));
}
