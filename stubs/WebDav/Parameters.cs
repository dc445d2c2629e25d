// Stands in for the WebDav.Client package (namespace WebDav), which no registry here serves:
// the client settings and the per-request parameter classes that WebDAVInterface sets.
using System.Net;
using System.Xml.Linq;

namespace WebDav;

public class WebDavClientParams
{
    public Uri? BaseAddress { get; set; }
    public ICredentials? Credentials { get; set; }
}

public class PropfindParameters
{
    public CancellationToken CancellationToken { get; set; }
    /// <summary>Extra request headers; a "Depth" here replaces the default depth 1.</summary>
    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
}

public class ProppatchParameters
{
    public CancellationToken CancellationToken { get; set; }
    public IDictionary<XName, string> PropertiesToSet { get; set; } = new Dictionary<XName, string>();
}

public class MoveParameters
{
    public CancellationToken CancellationToken { get; set; }
    public bool Overwrite { get; set; }
}

public class CopyParameters
{
    public CancellationToken CancellationToken { get; set; }
    public bool Overwrite { get; set; }
}

public class DeleteParameters
{
    public CancellationToken CancellationToken { get; set; }
}

public class GetFileParameters
{
    public CancellationToken CancellationToken { get; set; }
    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
}

public class PutFileParameters
{
    public CancellationToken CancellationToken { get; set; }
}
