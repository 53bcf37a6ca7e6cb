using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace FenneFen;

// Why: ask the proxy who owns this install, without ever holding a secret key.
// What: a pure encoder, a classifier and Link/Portal handling; the Task only wraps the wire.
// The links are used only when they always start at Stripe, over HTTPS.
public sealed class PaymentsClient(string installID)
{
    public string Base { get; init; } = ProxyChatBackend.BaseURL;
    public string InstallID { get; } = installID;
    /// <summary>
    /// Because Send is init-only, callers can swap in a transport that returns prepared responses
    /// without using the network.
    /// </summary>
    public Transport Send { get; init; } = Live;

    /// <summary>
    /// One static client serves all instances. A request that runs past 20 seconds throws, and
    /// Deliver reports that as Offline.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Under tests this throws when invoked. Deliver calls Send inside its try block, so the
    /// exception still ends up as Offline.
    /// </summary>
    public static readonly Transport Live = request =>
        AppEnvironment.IsTest ? throw new HttpRequestException("No network in tests.") : SharedClient.SendAsync(request);

    public delegate Task<HttpResponseMessage> Transport(HttpRequestMessage request);

    public enum Failure { NotConfigured, PaymentsOff, Offline, NoCustomer, SlowDown, Rejected, Broken }

    public sealed class FailureException(Failure failure, string? code) : Exception
    {
        public Failure Failure { get; } = failure;
        public string? Code { get; } = code;
    }

    public static readonly string[] StripeHosts = ["checkout.stripe.com", "billing.stripe.com"];

    public static Uri? Endpoint(string path, string baseURL)
    {
        string root = baseURL.Trim('/', ' ');
        if (!root.StartsWith("https://", StringComparison.Ordinal)) return null;
        return Uri.TryCreate(root + path, UriKind.Absolute, out Uri? uri) ? uri : null;
    }

    public HttpRequestMessage EntitlementRequest()
    {
        Uri? url = Endpoint("/api/entitlement", Base)
                   ?? throw new FailureException(Failure.NotConfigured, null);
        // The install ID is escaped so it stays a single query value. For example, "a&b" becomes
        // install_id=a%26b rather than adding a parameter.
        if (!Uri.TryCreate(url.AbsoluteUri + "?install_id=" + Uri.EscapeDataString(InstallID), UriKind.Absolute, out Uri? tagged)) throw new FailureException(Failure.NotConfigured, null);
        HttpRequestMessage request = new(HttpMethod.Get, tagged);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        return request;
    }

    public HttpRequestMessage PostRequest(string path, IReadOnlyDictionary<string, string> body)
    {
        Uri url = Endpoint(path, Base) ?? throw new FailureException(Failure.NotConfigured, null);
        HttpRequestMessage request = new(HttpMethod.Post, url);
        // Sorting the keys ordinally fixes their order in the JSON whatever order the caller
        // inserted them, e.g. install_id, offer, product.
        ByteArrayContent content = new(JsonSerializer.SerializeToUtf8Bytes(
            new SortedDictionary<string, string>(body.ToDictionary(), StringComparer.Ordinal),
            ProxyChatBackend.Json));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Content = content;
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        return request;
    }

    public HttpRequestMessage CheckoutRequest(string product, string? offer)
    {
        Dictionary<string, string> body = new() { ["install_id"] = InstallID, ["product"] = product };
        // A null offer leaves the key out rather than sending a null value.
        if (offer is not null) body["offer"] = offer;
        return PostRequest("/api/checkout", body);
    }

    public HttpRequestMessage PortalRequest() =>
        PostRequest("/api/portal", new Dictionary<string, string> { ["install_id"] = InstallID });

    public async Task<(Entitlement Verdict, byte[] Body)> Entitlement()
    {
        byte[] data = await Deliver(EntitlementRequest());
        // The raw reply bytes are returned alongside the decoded verdict. If Decode returns null,
        // the call fails as Broken.
        Entitlement verdict = FenneFen.Entitlement.Decode(data)
                              ?? throw new FailureException(Failure.Broken, null);
        return (verdict, data);
    }

    public async Task<Link> Checkout(string product, string? offer) =>
        LinkFrom(await Deliver(CheckoutRequest(product, offer)));

    public async Task<Link> Portal() => LinkFrom(await Deliver(PortalRequest()));

    public sealed record Link(Uri Url, bool Portal);

    /// <summary>
    /// Any failure here ends as Broken: a non-object root, a missing or non-string url, an
    /// unparsable or non-Stripe URI, or malformed JSON. Only JsonException is caught, so a Broken
    /// thrown for a portal value such as "yes" passes straight out.
    /// </summary>
    public static Link LinkFrom(byte[] data)
    {
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(data);
            if (parsed.RootElement.ValueKind == JsonValueKind.Object
                && parsed.RootElement.TryGetProperty("url", out JsonElement raw)
                && raw.ValueKind == JsonValueKind.String
                && Uri.TryCreate(raw.GetString(), UriKind.Absolute, out Uri? url)
                && IsStripeLink(url))
            {
                bool portal = parsed.RootElement.TryGetProperty("portal", out JsonElement portalValue)
                    ? portalValue.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False or JsonValueKind.Null => false,
                        _ => throw new FailureException(Failure.Broken, null),
                    }
                    : false;
                return new Link(url, portal);
            }
        }
        catch (JsonException) { }
        throw new FailureException(Failure.Broken, null);
    }

    public static bool IsStripeLink(Uri url) =>
        url.IsAbsoluteUri
        && url.Scheme == Uri.UriSchemeHttps
        && StripeHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase)
        && string.Equals(Authority(url.OriginalString), url.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the text after the first "://" up to the first '/', '\\', '?' or '#'. With no "://" it
    /// returns an empty string, which fails the host comparison.
    /// </summary>
    private static string Authority(string link)
    {
        int start = link.IndexOf("://", StringComparison.Ordinal);
        if (start < 0) return "";
        string rest = link[(start + 3)..];
        int end = rest.IndexOfAny(['/', '\\', '?', '#']);
        return end < 0 ? rest : rest[..end];
    }

    private async Task<byte[]> Deliver(HttpRequestMessage request)
    {
        int status;
        byte[] data;
        try
        {
            using HttpResponseMessage response = await Send(request);
            status = (int)response.StatusCode;
            data = await response.Content.ReadAsByteArrayAsync();
        }
        catch (FailureException) { throw; }
        catch (Exception)
        {
            // Why: offline is not broken.
            throw new FailureException(Failure.Offline, null);
        }
        // Classification runs outside the try, so a failure that FailureFor builds is never caught
        // and relabelled as Offline.
        FailureException? failure = FailureFor(status, data);
        if (failure is not null) throw failure;
        return data;
    }

    public static FailureException? FailureFor(int status, byte[] body)
    {
        if (status is >= 200 and < 300) return null;
        // The code is taken only from a string "error" property on a JSON object. Otherwise it
        // stays null.
        string? code = null;
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(body);
            if (parsed.RootElement.ValueKind == JsonValueKind.Object
                && parsed.RootElement.TryGetProperty("error", out JsonElement given)
                && given.ValueKind == JsonValueKind.String) code = given.GetString();
        }
        catch (JsonException) { }
        // Order decides ties: 503 or payments_off comes first, then 429 or slow_down. So a 400
        // with error "slow_down" yields SlowDown. Only Rejected keeps the code, e.g. 400 with
        // {"error":"bad_offer"}. Any other status, such as 500, yields Broken.
        if (status == 503 || code == "payments_off") return new FailureException(Failure.PaymentsOff, null);
        if (status == 429 || code == "slow_down") return new FailureException(Failure.SlowDown, null);
        if (status == 400) return new FailureException(Failure.Rejected, code);
        if (status == 404) return new FailureException(Failure.NoCustomer, null);
        return new FailureException(Failure.Broken, null);
    }
}
