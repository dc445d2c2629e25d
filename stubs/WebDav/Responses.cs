// Stands in for the WebDav.Client package (namespace WebDav), which no registry here serves:
// the responses and the resource description read by WebDAVInterface.
using System.Xml.Linq;

namespace WebDav;

public class WebDavResponse
{
    public int StatusCode { get; }
    public string? Description { get; }
    public bool IsSuccessful => StatusCode >= 200 && StatusCode <= 299;

    public WebDavResponse(int statusCode, string? description)
    {
        StatusCode = statusCode;
        Description = description;
    }
}

public class PropfindResponse : WebDavResponse
{
    public IReadOnlyCollection<WebDavResource> Resources { get; }

    public PropfindResponse(int statusCode, string? description, IReadOnlyCollection<WebDavResource> resources)
        : base(statusCode, description)
    {
        Resources = resources;
    }
}

/// <summary>A GET response whose body is read from Stream; disposing it releases the connection.</summary>
public class WebDavStreamResponse : WebDavResponse, IDisposable
{
    private readonly HttpResponseMessage response;
    public Stream? Stream { get; }

    public WebDavStreamResponse(HttpResponseMessage response, Stream? stream)
        : base((int)response.StatusCode, response.ReasonPhrase)
    {
        this.response = response;
        Stream = stream;
    }

    public void Dispose()
    {
        Stream?.Dispose();
        response.Dispose();
    }
}

public class WebDavProperty
{
    public XName Name { get; }
    public string Value { get; }

    public WebDavProperty(XName name, string value)
    {
        Name = name;
        Value = value;
    }
}

/// <summary>One &lt;response&gt; of a multistatus answer; Uri is the decoded href.</summary>
public class WebDavResource
{
    public string? Uri { get; init; }
    public string? DisplayName { get; init; }
    public bool IsCollection { get; init; }
    public long? ContentLength { get; init; }
    public string? ContentType { get; init; }
    public DateTime? CreationDate { get; init; }
    public DateTime? LastModifiedDate { get; init; }
    public IReadOnlyCollection<WebDavProperty> Properties { get; init; } = Array.Empty<WebDavProperty>();
}
