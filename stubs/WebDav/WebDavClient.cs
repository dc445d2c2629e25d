// Stands in for the WebDav.Client package (namespace WebDav), which no registry here serves:
// a small WebDAV client on HttpClient with the requests WebDAVInterface makes.
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace WebDav;

public class WebDavClient
{
    private static readonly XNamespace Dav = "DAV:";
    private readonly HttpClient http;

    public WebDavClient(WebDavClientParams clientParams)
    {
        http = new HttpClient { BaseAddress = clientParams.BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
        // Basic credentials are sent with every request, so a streamed body never has to be re-sent
        // after a 401 challenge.
        var credential = clientParams.BaseAddress == null ? null : clientParams.Credentials?.GetCredential(clientParams.BaseAddress, "Basic");
        if (!string.IsNullOrEmpty(credential?.UserName))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password)));
    }

    public async Task<PropfindResponse> Propfind(string requestUri, PropfindParameters parameters)
    {
        using var request = Request("PROPFIND", requestUri, parameters.Headers);
        if (!request.Headers.Contains("Depth"))
            request.Headers.Add("Depth", "1");
        var body = new XDocument(new XElement(Dav + "propfind", new XAttribute(XNamespace.Xmlns + "D", Dav), new XElement(Dav + "allprop")));
        request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/xml");
        using var response = await http.SendAsync(request, parameters.CancellationToken);
        var resources = new List<WebDavResource>();
        if ((int)response.StatusCode == 207)
            resources = ParseMultistatus(await response.Content.ReadAsStringAsync(parameters.CancellationToken));
        return new PropfindResponse((int)response.StatusCode, response.ReasonPhrase, resources);
    }

    public async Task<WebDavResponse> Proppatch(string requestUri, ProppatchParameters parameters)
    {
        using var request = Request("PROPPATCH", requestUri, null);
        var body = new XDocument(new XElement(Dav + "propertyupdate", new XAttribute(XNamespace.Xmlns + "D", Dav),
            new XElement(Dav + "set", new XElement(Dav + "prop", parameters.PropertiesToSet.Select(p => new XElement(p.Key, p.Value))))));
        request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/xml");
        return await Send(request, parameters.CancellationToken);
    }

    public Task<WebDavResponse> Move(string sourceUri, string destUri, MoveParameters parameters)
        => Transfer("MOVE", sourceUri, destUri, parameters.Overwrite, parameters.CancellationToken);

    public Task<WebDavResponse> Copy(string sourceUri, string destUri, CopyParameters parameters)
        => Transfer("COPY", sourceUri, destUri, parameters.Overwrite, parameters.CancellationToken);

    public async Task<WebDavResponse> PutFile(string requestUri, Stream stream, PutFileParameters parameters)
    {
        using var request = Request("PUT", requestUri, null);
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return await Send(request, parameters.CancellationToken);
    }

    public async Task<WebDavResponse> Delete(string requestUri, DeleteParameters? parameters = null)
    {
        using var request = Request("DELETE", requestUri, null);
        return await Send(request, parameters?.CancellationToken ?? default);
    }

    public async Task<WebDavResponse> Mkcol(string requestUri)
    {
        using var request = Request("MKCOL", requestUri, null);
        return await Send(request, default);
    }

    public async Task<WebDavStreamResponse> GetRawFile(string requestUri, GetFileParameters parameters)
    {
        var request = Request("GET", requestUri, parameters.Headers);
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, parameters.CancellationToken);
        var stream = response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync(parameters.CancellationToken) : null;
        return new WebDavStreamResponse(response, stream);
    }

    private async Task<WebDavResponse> Transfer(string method, string sourceUri, string destUri, bool overwrite, CancellationToken ct)
    {
        using var request = Request(method, sourceUri, null);
        request.Headers.Add("Destination", new Uri(http.BaseAddress!, Escape(destUri)).AbsoluteUri);
        request.Headers.Add("Overwrite", overwrite ? "T" : "F");
        return await Send(request, ct);
    }

    private async Task<WebDavResponse> Send(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await http.SendAsync(request, ct);
        return new WebDavResponse((int)response.StatusCode, response.ReasonPhrase);
    }

    private static HttpRequestMessage Request(string method, string requestUri, IDictionary<string, string>? headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), new Uri(Escape(requestUri), UriKind.Relative));
        if (headers != null)
            foreach (var header in headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return request;
    }

    /// <summary>
    /// Percent-encodes each segment of a raw path; empty segments are dropped, so "/base//a" and
    /// "base/a/" keep only their leading and trailing slash.
    /// </summary>
    private static string Escape(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
        var escaped = string.Join("/", segments);
        if (path.StartsWith('/')) escaped = "/" + escaped;
        if (path.EndsWith('/') && escaped.Length > 1) escaped += "/";
        return escaped.Length == 0 ? "/" : escaped;
    }

    private static List<WebDavResource> ParseMultistatus(string xml)
    {
        var resources = new List<WebDavResource>();
        foreach (var response in XDocument.Parse(xml).Descendants(Dav + "response"))
        {
            var href = response.Element(Dav + "href")?.Value.Trim();
            if (href == null) continue;
            if (System.Uri.TryCreate(href, UriKind.Absolute, out var absolute))
                href = absolute.AbsolutePath;
            // Only the properties of a propstat with status 200 are values; the others were not found.
            var props = response.Elements(Dav + "propstat")
                .Where(ps => (ps.Element(Dav + "status")?.Value ?? "").Contains(" 200"))
                .SelectMany(ps => ps.Element(Dav + "prop")?.Elements() ?? Enumerable.Empty<XElement>())
                .ToList();
            string? Prop(string name) => props.FirstOrDefault(p => p.Name == Dav + name)?.Value;
            var displayName = Prop("displayname");
            resources.Add(new WebDavResource
            {
                Uri = System.Uri.UnescapeDataString(href),
                DisplayName = string.IsNullOrEmpty(displayName) ? null : displayName,
                IsCollection = props.Any(p => p.Name == Dav + "resourcetype" && p.Element(Dav + "collection") != null),
                ContentLength = long.TryParse(Prop("getcontentlength"), out var length) ? length : null,
                ContentType = Prop("getcontenttype"),
                CreationDate = ParseDate(Prop("creationdate")),
                LastModifiedDate = ParseDate(Prop("getlastmodified")),
                Properties = props.Select(p => new WebDavProperty(p.Name, p.Value)).ToList(),
            });
        }
        return resources;
    }

    private static DateTime? ParseDate(string? text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : null;
}
