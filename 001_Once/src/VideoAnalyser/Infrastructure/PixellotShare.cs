namespace Once.VideoAnalyser.Infrastructure;

using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// Resolves Pixellot share links to the recording URL. Three kinds of link
// are recognized:
//   - short share page: you.pixellot.link/...  (token in the HTML)
//   - share app: you.pixellot.tv/...#token=<jwt>  (token in the fragment)
//   - advantage link: advantage.pixellot.tv/events/...?accessToken=<jwt>
// For all of them, a GET of https://you.pixellot.tv/api/v1/events/{eid}
// with the token in the X-Shared-Authorization header returns the
// recording's hdMP4 URL under data.attributes.urls.
public static class PixellotShare
{
    // you.pixellot.link/<code>: the page embeds the share token as a
    // "#?token=..." / "#token=..." reference ("=" possibly HTML-encoded as
    // "&#x3D;").
    private const string ShortHost = "you.pixellot.link";
    /// <summary>
    /// The capture requires three base64url segments joined by dots, the JWT shape that ReadClaims
    /// expects.
    /// </summary>
    private static readonly Regex TokenPattern = new Regex(
        @"#\??token(?:&#x3D;|=)([A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+)",
        RegexOptions.IgnoreCase);

    // Only success is remembered — a failed resolve retries next time,
    // so a network blip or a token renewed by the owner heals itself.
    private static readonly ConcurrentDictionary<string, string> resolvedUrls
        = new ConcurrentDictionary<string, string>();

    public static bool IsShareLink(string source)
    {
        // A null host from HostOf matches none of the three hosts.
        var host = HostOf(source);
        return host == ShortHost || host == LongHost || host == AdvantageHost;
    }

    // The token plus its ext.eventId claim ("" when the token carries none)
    // from the share page.
    public static (string Token, string EventId) ParseShareHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return (string.Empty, string.Empty);
        var match = TokenPattern.Match(html);
        if (!match.Success) return (string.Empty, string.Empty);
        var token = match.Groups[1].Value;
        return (token, ReadClaims(token).EventId);
    }

    // The API JWT and event id carried by a share or advantage URL, plus
    // the link's videoType query value ("" for share-app links): share-app
    // tokens ride in the fragment; advantage links carry accessToken in
    // the query.
    public static (string Token, string EventId, string VideoType) ParseShareUrl(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return (string.Empty, string.Empty, string.Empty);
        var host = uri.Host.ToLowerInvariant();
        if (host == AdvantageHost)
        {
            var accessToken = ParamOf(uri.Query, "accessToken");
            // The event id in the path wins over the JWT's eventId claim.
            var eventId = EventIdOfPath(uri.AbsolutePath);
            // The claim is the fallback, so a token for one event is still sent to the event named
            // in the path.
            if (eventId.Length == 0) eventId = ReadClaims(accessToken).EventId;
            return (accessToken, eventId, ParamOf(uri.Query, "videoType"));
        }
        if (host == LongHost)
        {
            var token = ParamOf(uri.Fragment, "token");
            return (token, ReadClaims(token).EventId, string.Empty);
        }
        return (string.Empty, string.Empty, string.Empty);
    }

    // Query and fragment carry the signed share tokens; neither belongs in
    // logs, exception messages, or the sources the Review screens show.
    public static string RedactLink(string source)
    {
        // HostOf returns null for anything that is not an absolute http/https URL, and such text
        // is returned unchanged.
        if (HostOf(source) == null) return source;
        var uri = new Uri(source);
        if (uri.Query.Length == 0 && uri.Fragment.Length == 0) return source;
        return uri.GetLeftPart(UriPartial.Path) + "?<redacted>";
    }

    // Resolves a share/advantage link to a playable absolute URL plus a
    // short note for status bars, records, or messages. Non-share sources
    // pass through without a network call; every failure states the
    // reason. Never throws.
    public static async Task<(string Url, string Note)> TryResolve(string source)
    {
        var host = HostOf(source);
        // An empty URL with an empty note means "not a share link" rather than a failure. Every
        // failure path returns a non-empty note.
        if (host != ShortHost && host != LongHost && host != AdvantageHost) return (string.Empty, string.Empty);
        // The cache key is the full source, token included, so a renewed token is looked up
        // afresh. A cache hit returns before the expiry check runs.
        if (resolvedUrls.TryGetValue(source, out var remembered)) return (remembered, "resolved from cache");
        try
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15),
                // Never buffer a large or slow unrelated response at
                // link-paste time.
                MaxResponseContentBufferSize = 4 * 1024 * 1024,
            };
            string token;
            String eventId;
            String videoType;
            if (host == ShortHost)
            {
                // Only the short host needs a page fetch. The other two hosts carry the token in
                // the link itself.
                using var page = await client.GetAsync(source);
                if (!page.IsSuccessStatusCode) return (string.Empty, $"share page returned {(int)page.StatusCode}");
                (token, eventId) = ParseShareHtml(await page.Content.ReadAsStringAsync());
                videoType = string.Empty;
            }
            else
            {
                (token, eventId, videoType) = ParseShareUrl(source);
                // An empty videoType (share-app links, or advantage links without the parameter)
                // is accepted. Only a non-empty value other than "event" is rejected.
                if (videoType.Length > 0 && !videoType.Equals("event", StringComparison.OrdinalIgnoreCase))
                    return (string.Empty, "unsupported share type (only events are resolvable)");
            }
            if (token.Length == 0) return (string.Empty, host == ShortHost ? "no share token in page" : "no share token in link");
            if (eventId.Length == 0) return (string.Empty, "no event id in share link");
            var expiry = ReadClaims(token).Expiry;
            // An expiry of 0 means the token had no exp claim, so it is treated as not expiring. A
            // token whose exp equals the current second already counts as expired.
            if (expiry > 0 && expiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return (string.Empty, "share token expired");
            // The event id comes from the link or the token, so it is escaped before it forms part
            // of the path.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://you.pixellot.tv/api/v1/events/" + Uri.EscapeDataString(eventId));
            // Advantage links need the "Bearer " prefix; the short link and
            // the share app's fragment token are sent bare.
            var header = host == AdvantageHost ? "Bearer " + token : token;
            // TryAddWithoutValidation adds the value without the header parser checking its
            // format.
            request.Headers.TryAddWithoutValidation("X-Shared-Authorization", header);
            using var api = await client.SendAsync(request);
            if (api.StatusCode == HttpStatusCode.Unauthorized)
                return (string.Empty, "event api returned 401 (share link invalid or expired)");
            if (!api.IsSuccessStatusCode) return (string.Empty, $"event api returned {(int)api.StatusCode}");
            // ReadAsStringAsync enforces MaxResponseContentBufferSize before
            // the JSON is parsed.
            var hdMp4 = ReadHdMp4(await api.Content.ReadAsStringAsync());
            // A response that parses but lacks the nested hdMP4 string is reported here, not as an
            // exception.
            if (hdMp4.Length == 0) return (string.Empty, "no hdMP4 in event response");
            // The result is stored only after every check has passed. Each early return above
            // leaves the cache untouched.
            resolvedUrls[source] = hdMp4;
            return (hdMp4, "resolved");
        }
        catch (Exception ex)
        {
            // Only the exception type name is reported. A message could carry the link or its
            // token, which RedactLink keeps out of displayed text.
            return (string.Empty, $"share resolve failed: {ex.GetType().Name}");
        }
    }

    // you.pixellot.tv: the share app. The token arrives as a fragment
    // parameter; the event id comes from its claims.
    private const string LongHost = "you.pixellot.tv";

    // advantage.pixellot.tv: the editor page URL. The accessToken query
    // parameter is the API JWT; the event id comes from the path or,
    // failing that, from the token's claims.
    private const string AdvantageHost = "advantage.pixellot.tv";

    private static string HostOf(string source)
    {
        // null! returns null despite the non-nullable return type. Callers only compare the result
        // with ==, and null never equals any host constant.
        if (string.IsNullOrEmpty(source)) return null!;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return null!;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null!;
        return uri.Host.ToLowerInvariant();
    }

    // The matching parameter inside a query/fragment section (leading ?/#
    // and one further "?" stripped), with "=" as the name/value separator;
    // "" when absent.
    private static string ParamOf(string part, string key)
    {
        // A section of only "?" or "#", or an empty one, has no body to search.
        if (part.Length < 2) return string.Empty;
        var body = part.Substring(1);
        // This also strips the "?" in share-app fragments such as "#?token=...", so the body
        // starts at the first pair.
        if (body.StartsWith('?')) body = body.Substring(1);
        foreach (var pair in body.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // A pair with no "=", or with "=" first (an empty name), is skipped rather than
            // matched.
            if (eq <= 0) continue;
            if (pair.Substring(0, eq).Equals(key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
        return string.Empty;
    }

    // Recognized shapes: /events/{id} and /events/editor/{id}; anything
    // else "".
    private static string EventIdOfPath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || !segments[0].Equals("events", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        var editor = segments.Length > 1 && segments[1].Equals("editor", StringComparison.OrdinalIgnoreCase);
        // For example, /events/abc gives "abc" and /events/editor/abc gives "abc". /events/editor
        // alone, or /events/abc/x, gives "".
        if (segments.Length == 2 && !editor) return segments[1];
        if (segments.Length == 3 && editor) return segments[2];
        return string.Empty;
    }

    // The ext.eventId and exp payload claims (base64url payload, the
    // middle of the three-dot token); nothing is verified. exp is 0 when
    // the token carries none.
    private static (string EventId, long Expiry) ReadClaims(string token)
    {
        var segments = token.Split('.');
        // Anything other than three dot-separated parts yields no claims, including an empty
        // token.
        if (segments.Length != 3) return (string.Empty, 0);
        var json = DecodeBase64Url(segments[1]);
        if (json.Length == 0) return (string.Empty, 0);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (string.Empty, 0);
            var eventId = string.Empty;
            if (doc.RootElement.TryGetProperty("ext", out var ext)
                && ext.ValueKind == JsonValueKind.Object
                && ext.TryGetProperty("eventId", out var value)
                && value.ValueKind == JsonValueKind.String)
            {
                eventId = value.GetString() ?? string.Empty;
            }
            var expiry = 0L;
            if (doc.RootElement.TryGetProperty("exp", out var expValue)
                && expValue.ValueKind == JsonValueKind.Number
                && expValue.TryGetInt64(out var exp))
            {
                expiry = exp;
            }
            return (eventId, expiry);
        }
        catch (JsonException) { }
        // Malformed payload JSON yields no event id and no expiry, the same as a token without
        // those claims.
        return (string.Empty, 0);
    }

    private static string DecodeBase64Url(string segment)
    {
        var padded = segment.Replace('-', '+').Replace('_', '/');
        // Base64url drops the padding, so a length of 2 or 3 modulo 4 is restored with "==" or
        // "=". A length of 1 modulo 4 cannot be valid base64. For example, 22 characters gets "=="
        // to make 24.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            case 0: break;
            default: return string.Empty;
        }
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(padded)); }
        catch (FormatException) { return string.Empty; }
    }

    // data.attributes.urls.hdMP4 of the event response, or "" if absent.
    private static string ReadHdMp4(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("attributes", out var attributes)
                && attributes.ValueKind == JsonValueKind.Object
                && attributes.TryGetProperty("urls", out var urls)
                && urls.ValueKind == JsonValueKind.Object
                && urls.TryGetProperty("hdMP4", out var hdMp4)
                && hdMp4.ValueKind == JsonValueKind.String)
            {
                return hdMp4.GetString() ?? string.Empty;
            }
        }
        catch (JsonException) { }
        return string.Empty;
    }
}
