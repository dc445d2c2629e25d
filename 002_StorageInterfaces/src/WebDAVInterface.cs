/*
 * Wraps a WebDAV server behind the StorageInterface contract, turning each storage operation into
 * one or more WebDAV requests such as PROPFIND, PROPPATCH, MOVE, COPY, PUT, GET, DELETE and MKCOL.
 * Every public method first turns a StoragePath into a server path with MapPath, which prefixes
 * BasePath. The request then goes through the single WebDavClient built in the constructor, whose
 * BaseAddress is the trimmed server URL. A failed response is turned into an exception by
 * ThrowWebDavError. Batch methods reuse the single-item methods through Helpers.RunBatch, and link
 * creation can instead call the Nextcloud sharing API with the same credentials.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using StorageInterfaces;
using System.Collections.ObjectModel;
using WebDav;
using System.Xml.Linq;
using System.Net;

namespace StorageInterfaces
{
	public class WebDAVInterface : StorageInterface
	{
		private readonly string Name;
		private readonly string ServerUrl;
		private readonly string BasePath;
		private readonly string UserName;
		private readonly string Password;
		/// <summary>
		/// Created once per instance with the server base address and credentials; every WebDAV
		/// call in this class shares it.
		/// </summary>
		WebDavClient Client;
		/// <summary>
		/// Initialize WebDAV client with the given URL, username, and password
		/// </summary>
		/// <param name="serverUrl">base URL including the port</param>
		/// <param name="basepath">files/me/foobar</param>
		public WebDAVInterface(string name, string serverUrl, string basepath, string username, string password)
		{
			// Trimming the trailing slash keeps later concatenations such as ServerUrl +
			// "/ocs/..." from producing a double slash.
			Name = name;
			ServerUrl = serverUrl.TrimEnd('/'); BasePath = basepath; UserName = username; Password = password;
			var clientParams = new WebDavClientParams
			{
				BaseAddress = new Uri(ServerUrl),
				Credentials = new NetworkCredential(UserName, Password),
			};
			Client = new WebDavClient(clientParams);
		}

		public WebDAVInterface(string name, string nextcloudShare)
			: this(name, nextcloudShare.Split("/s/").First(),
				  "public.php/webdav",
				  nextcloudShare.Split("/").Last(),
				  ""
			)
		{
			// Runs only after the chained constructor has already split the string, so a malformed
			// share still reaches the split logic before this check rejects it.
			if (!System.Text.RegularExpressions.Regex.IsMatch(nextcloudShare, @"\/s\/[A-Za-z0-9]{15}$"))
			{
				throw new System.Exception($"cannot parse Nextcloud share: '{nextcloudShare}'");
			}
		}

		public string GetName() => this.Name;
		public string GetDisplayInfo()
			=> $"WebDAV / {this.ServerUrl} / {this.BasePath} / {(string.IsNullOrEmpty(this.Password) ? "*****" : this.UserName)}";

		/// <summary>
		/// Any successful PROPFIND counts as existing, whatever kind of resource answers; only a
		/// 404 maps to false, and other failures throw.
		/// </summary>
		public async Task<bool> FileExists(StoragePath path, CancellationToken ct = default)
		{
			var mappedPath = MapPath(path);
			var response = await Client.Propfind(mappedPath, new PropfindParameters { CancellationToken = ct });
			if (!response.IsSuccessful)
			{
				if (response.StatusCode == 404)
					return false;
				ThrowWebDavError(mappedPath, response.Description ?? "");
			}
			return true;
		}

		public async Task<IReadOnlyDictionary<string, string>> GetMetadata(StoragePath path, CancellationToken ct = default)
		{
			var mappedPath = MapPath(path);
			var response = await Client.Propfind(mappedPath, new PropfindParameters { CancellationToken = ct });
			// An empty resource list is treated like a failed request, because the first resource
			// is needed to describe the node.
			if (!response.IsSuccessful || !response.Resources.Any())
				ThrowWebDavError(mappedPath, response.Description ?? "");
			var nodeInfo = response.Resources.First();
			// Keys compare case-insensitively, so a server property named "size" replaces the
			// computed "Size". Missing values fall back to 0, DateTime.MinValue in round-trip "o"
			// format, or application/octet-stream.
			var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				["Name"] = nodeInfo.DisplayName ?? Path.GetFileName(nodeInfo.Uri?.TrimEnd('/')) ?? string.Empty,
				["Uri"] = nodeInfo.Uri ?? string.Empty,
				["Size"] = (nodeInfo.ContentLength ?? 0).ToString(),
				["CreatedAt"] = (nodeInfo.CreationDate ?? DateTime.MinValue).ToUniversalTime().ToString("o"),
				["ModifiedAt"] = (nodeInfo.LastModifiedDate ?? DateTime.MinValue).ToUniversalTime().ToString("o"),
				["ContentType"] = nodeInfo.ContentType ?? "application/octet-stream"
			};
			// Server properties are applied after the fixed keys, so non-empty ones override them
			// by local name, ignoring XML namespace; empty values never overwrite.
			foreach (var prop in nodeInfo.Properties)
			{
				var key = prop.Name.LocalName;
				if (string.IsNullOrEmpty(prop.Value))
					continue;
				dict[key] = prop.Value;
			}
			return new ReadOnlyDictionary<string, string>(dict);
		}

		public async Task SetMetadata(StoragePath path, IReadOnlyDictionary<string, string> metadata, CancellationToken ct = default)
		{
			var mappedPath = MapPath(path);
			// Casting a string key to XName keeps a plain name without namespace, while the
			// "{namespace}local" form is parsed into a namespaced name; null values are sent as
			// empty strings.
			var parameters = new ProppatchParameters
			{
				CancellationToken = ct,
				// PropertiesToSet expects XName (keys), so we need to process the passed metadata
				PropertiesToSet = metadata.ToDictionary(
					kv => (XName)kv.Key,
					kv => kv.Value ?? string.Empty
				)
			};
			var response = await Client.Proppatch(mappedPath, parameters);
			if (!response.IsSuccessful)
				ThrowWebDavError(mappedPath, response.Description ?? "");
		}

		/// <summary>
		/// Uses the same rule as FileExists: the PROPFIND result alone decides, so 404 gives false
		/// and other failures throw.
		/// </summary>
		public async Task<bool> DirectoryExists(StoragePath path, CancellationToken ct = default)
		{
			var mappedPath = MapPath(path);
			var response = await Client.Propfind(mappedPath, new PropfindParameters { CancellationToken = ct });
			if (!response.IsSuccessful)
			{
				if (response.StatusCode == 404)
					return false;
				ThrowWebDavError(mappedPath, response.Description ?? "");
			}
			return true;
		}

		public async IAsyncEnumerable<StorageInterface.DirectoryListItem> DirectoryList(
			StoragePath dir,
			string? nameRegexPattern = null,
			[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default
			)
		{
			var mappedPath = MapPath(dir);

			// Trim('/') drops the leading slash from MapPath, so the request is relative to the
			// client's base address, and the trailing slash addresses the collection.
			var response = await Client.Propfind(mappedPath.Trim('/') + "/", new PropfindParameters { CancellationToken = ct });
			if (!response.IsSuccessful)
				ThrowWebDavError(mappedPath, response.Description ?? "", "DirectoryList");

			// The first resource of a PROPFIND is taken as the folder itself; its URI is
			// lowercased and stripped of trailing slashes so it can be matched again in the loop
			// below.
			var normalizedFolderUri = NormalizeUri(response.Resources?.FirstOrDefault()?.Uri);

			var regex = nameRegexPattern != null
				? new System.Text.RegularExpressions.Regex(nameRegexPattern, System.Text.RegularExpressions.RegexOptions.Compiled)
				: null;

			foreach (var resource in response.Resources)
			{
				ct.ThrowIfCancellationRequested();

				if (NormalizeUri(resource.Uri) == normalizedFolderUri)
					continue; // skip self

				// The display name is preferred; otherwise the last URI segment is used, e.g.
				// "/dav/a/b/" gives "b". Blank names and names failing the optional regex are
				// skipped.
				var name = resource.DisplayName ?? Path.GetFileName((resource.Uri ?? "").TrimEnd('/'));
				if (string.IsNullOrWhiteSpace(name)) continue;
				if (regex != null && !regex.IsMatch(name)) continue;

				// Dates are converted to UTC offsets when present, and directories report no size.
				yield return new StorageInterface.DirectoryListItem(
					Path: dir.Append(name),
					IsDirectory: resource.IsCollection,
					ModifiedAt: resource.LastModifiedDate is { } dt
						? new DateTimeOffset(dt.ToUniversalTime())
						: null,
					CreatedAt: resource.CreationDate is { } dt2
						? new DateTimeOffset(dt2.ToUniversalTime())
						: null,
					Size: resource.IsCollection ? null : (ulong?)resource.ContentLength
				);
			}
		}

		/// <summary>
		/// Return normalized lowercased WebDAV path (no trailing slash)
		/// </summary>
		internal static string NormalizeUri(string? uri) =>
			(uri ?? "").TrimEnd('/').ToLowerInvariant();

		/// <summary>
		/// Overwrite is set, so an existing destination file is replaced rather than causing a
		/// failure.
		/// </summary>
		public async Task FileMove(StoragePath src, StoragePath dst, CancellationToken ct = default)
		{
			var srcMapped = MapPath(src);
			var dstMapped = MapPath(dst);
			var response = await Client.Move(srcMapped, dstMapped, new MoveParameters
			{
				CancellationToken = ct,
				Overwrite = true
			});
			if (!response.IsSuccessful)
				ThrowWebDavError($"{srcMapped} -> {dstMapped}", response.Description ?? "");
		}

		public async Task FileCopy(StoragePath src, StoragePath dst, CancellationToken ct = default)
		{
			var srcMapped = MapPath(src);
			var dstMapped = MapPath(dst);
			var response = await Client.Copy(srcMapped, dstMapped, new CopyParameters
			{
				CancellationToken = ct,
				Overwrite = true
			});
			if (!response.IsSuccessful)
				ThrowWebDavError($"{srcMapped} -> {dstMapped}", response.Description ?? "");
		}

		public async Task Upload(Stream localSrc, StoragePath dst, IProgress<double>? onProgress, CancellationToken ct = default)
		{
			var mappedPath = MapPath(dst);

			// Only seekable streams have a known length; for others the length is -1 and the raw
			// stream is sent without progress wrapping.
			long? totalBytes =
				localSrc.CanSeek ? localSrc.Length :
				-1;  // -1 means chunked/unknown
			var progressStreamContent =
				totalBytes >= 0 ? new ProgressStream(localSrc, totalBytes.Value, onProgress) :
				localSrc;
			// Always report at 0 percent
			onProgress?.Report(0);

			var response = await Client.PutFile(
				mappedPath,
				progressStreamContent,
				new PutFileParameters { CancellationToken = ct }
				);
			if (!response.IsSuccessful)
				ThrowWebDavError($"<stream> -> {mappedPath}", response.Description ?? "");
			// Always report at 100 percent
			onProgress?.Report(1);
		}

		public async Task Download(StoragePath src, Stream localDst, IProgress<double>? onProgress, CancellationToken ct = default)
		{
			var mappedPath = MapPath(src);
			// Always report at 0 percent
			onProgress?.Report(0);
			// The 0.5 report marks a successful response before the body is copied; the response
			// is disposed when the method returns.
			using var resp = await Client.GetRawFile(mappedPath, new GetFileParameters { CancellationToken = ct, });
			if (!resp.IsSuccessful)
				ThrowWebDavError($"{mappedPath} -> <stream>", resp.Description ?? "");
			onProgress?.Report(0.5);
			await resp.Stream!.CopyToAsync(localDst, ct);
			// Always report at 100 percent
			onProgress?.Report(1);
		}

		/// <summary>
		/// Each batch method hands items to Helpers.RunBatch with a parallel setting of 16. The
		/// selector chooses which path is reported alongside each item's outcome, here the upload
		/// destination.
		/// </summary>
		public IAsyncEnumerable<(StoragePath, Exception?)> UploadBatch(
			IAsyncEnumerable<(Stream, StoragePath, IProgress<double>?)> items,
			CancellationToken ct = default
			)
			=> Helpers.RunBatch(
				items,
				x => x.Item2,
				(x, ct) => Upload(x.Item1, x.Item2, x.Item3, ct),
				parallel: 16,
				ct: ct
			);

		/// <summary>
		/// For downloads the reported path is the remote source.
		/// </summary>
		public IAsyncEnumerable<(StoragePath, Exception?)> DownloadBatch(
			IAsyncEnumerable<(StoragePath, Stream, IProgress<double>?)> items,
			CancellationToken ct = default
			)
			=> Helpers.RunBatch(
				items,
				x => x.Item1,
				(x, ct) => Download(x.Item1, x.Item2, x.Item3, ct),
				parallel: 16,
				ct: ct
			);

		public IAsyncEnumerable<(StoragePath, Exception?)> FileMoveBatch(
			IAsyncEnumerable<(StoragePath, StoragePath)> items,
			CancellationToken ct = default
			)
			=> Helpers.RunBatch(
				items,
				x => x.Item1,
				(x, ct) => FileMove(x.Item1, x.Item2, ct),
				parallel: 16,
				ct: ct
			);

		/// <summary>
		/// FileDelete already matches the per-item delegate shape, so the method group is passed
		/// directly.
		/// </summary>
		public IAsyncEnumerable<(StoragePath, Exception?)> FileDeleteBatch(
			IAsyncEnumerable<StoragePath> items,
			CancellationToken ct = default
			)
			=> Helpers.RunBatch(
				items,
				x => x,
				FileDelete,
				parallel: 16,
				ct: ct
			);

		public async Task FileDelete(StoragePath src, CancellationToken ct = default)
		{
			var mappedPath = MapPath(src);
			var response = await Client.Delete(mappedPath, new DeleteParameters
			{
				CancellationToken = ct
			});
			if (!response.IsSuccessful)
				ThrowWebDavError(mappedPath, response.Description ?? "");
		}

		/// <summary>
		/// Paths under the user's Nextcloud files root use the sharing API with the remainder as
		/// the share path. For example, BasePath "remote.php/dav/files/me" and segments ["x"] give
		/// "/remote.php/dav/files/me/x", which becomes "x". Other paths get a URL with the escaped
		/// credentials embedded as user info.
		/// </summary>
		public async Task<string> FileGetLink(StoragePath src, CancellationToken ct = default)
		{
			var urlPath = MapPath(src);
			if (urlPath.StartsWith($"/remote.php/dav/files/{UserName}/"))
				return await GetLinkViaNextcloudApi(urlPath.Split($"/remote.php/dav/files/{UserName}/")[1], ct);
			var link = new UriBuilder(ServerUrl)
			{
				// UserName and Password are percent-encoded in URIs...
				// https://stackoverflow.com/a/6293104
				UserName = Uri.EscapeDataString(UserName),
				Password = Uri.EscapeDataString(Password),
				Path = urlPath.StartsWith('/') ? urlPath : "/" + urlPath
			};
			return link.ToString();
		}

		private async Task<string> GetLinkViaNextcloudApi(string path, CancellationToken ct = default)
		{
			// The path cut from the mapped URL is decoded before it is sent as a form field, which
			// encodes it again.
			path = System.Web.HttpUtility.UrlDecode(path);
			using var client = new System.Net.Http.HttpClient();
			var credentials = System.Convert.ToBase64String(
				System.Text.Encoding.UTF8.GetBytes($"{UserName}:{Password}")
			);
			client.DefaultRequestHeaders.Authorization =
				new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
			// The OCS API expects this header on requests made with Basic authentication.
			client.DefaultRequestHeaders.Add("OCS-APIRequest", "true");
			var data = new System.Net.Http.FormUrlEncodedContent(
				new[]
				{
					new KeyValuePair<string, string>("path", path),
					new KeyValuePair<string, string>("shareType", "3"),     // 3 = public link
					new KeyValuePair<string, string>("permissions", "1"),   // 1 = read
					new KeyValuePair<string, string>("expireDate", DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd")),
				}
			);
			var response = await client.PostAsync(ServerUrl + "/ocs/v2.php/apps/files_sharing/api/v1/shares", data, ct);
			var result = await response.Content.ReadAsStringAsync(ct);
			if (!response.IsSuccessStatusCode)
				ThrowWebDavError(path, result);
			// The share URL is read from the data/url element of the XML response; a missing or
			// empty URL throws with the raw response body as the description.
			var url = XDocument.Parse(result).Root?.Element("data")?.Element("url")?.Value;
			if (string.IsNullOrEmpty(url))
				ThrowWebDavError(path, result);
			return url!;
		}

		public async Task DirectoryCreate_one(StoragePath path, CancellationToken ct = default)
		{
			var mappedPath = MapPath(path);
			// The trailing slash targets the collection form of the path; the token is not passed
			// to this request.
			var response = await Client.Mkcol(mappedPath.Trim('/') + "/");
			if (!response.IsSuccessful)
			{
				if (response.StatusCode == 405)
				{
					// NOTE: 405 == Method Not Allowed, returned when the collection already exists;
					// checking for existence before creation should not be externalized,
					// because of the nature of non-transactional storages
					return;
				}
				ThrowWebDavError(mappedPath, response.Description ?? "");
			}
		}

		/// <summary>
		/// Creates every prefix in order, because MKCOL needs an existing parent. For example,
		/// segments ["a","b"] create "a" and then "a/b", each under BasePath, and already existing
		/// levels return 405 and are skipped.
		/// </summary>
		public async Task DirectoryCreate(StoragePath path, CancellationToken ct = default)
		{
			if (path.IsRoot)
			{
				await DirectoryCreate_one(path, ct);
				return;
			}
			var current = new StoragePath(Array.Empty<string>());
			foreach (var segment in path.Segments)
			{
				current = current.Append(segment);
				await DirectoryCreate_one(current, ct);
			}
		}

		public async Task DirectoryDelete(StoragePath path, bool recursive = false, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			// The trailing slash addresses the collection for both the PROPFIND and the DELETE
			// below.
			var mappedPath = MapPath(path).TrimEnd('/') + "/";

			if (!recursive)
			{
				// A Depth 1 PROPFIND lists the folder itself plus its direct children, so a count
				// of exactly 1 means the folder is empty. A count of 0 is treated as a failed
				// request.
				async Task<int> CountItems()
				{
					var response = await Client.Propfind(mappedPath, new PropfindParameters
					{
						CancellationToken = ct,
						Headers = new Dictionary<string, string> { ["Depth"] = "1" }
					});

					if (!response.IsSuccessful || response.Resources.Count == 0)
						ThrowWebDavError(mappedPath, response.Description ?? "", nameof(DirectoryDelete));

					return response.Resources.Count;
				}

				if (await CountItems() != 1)
					throw new IOException($"Directory not empty: {path}");
			}

			// With recursive set, the DELETE is sent without any emptiness check and removes the
			// whole collection on the server side.
			var deleteResponse = await Client.Delete(mappedPath);
			if (!deleteResponse.IsSuccessful)
				ThrowWebDavError(mappedPath, deleteResponse.Description ?? "", nameof(DirectoryDelete));
		}

		/// <summary>
		/// Both paths get a trailing slash so the collection form is addressed; Overwrite replaces
		/// an existing destination.
		/// </summary>
		public async Task DirectoryMove(StoragePath path, StoragePath dst, CancellationToken ct = default)
		{
			var srcMapped = MapPath(path).TrimEnd('/') + "/";
			var dstMapped = MapPath(dst).TrimEnd('/') + "/";
			var response = await Client.Move(srcMapped, dstMapped, new MoveParameters
			{
				CancellationToken = ct,
				Overwrite = true
			});
			if (!response.IsSuccessful)
				ThrowWebDavError($"{srcMapped} -> {dstMapped}", response.Description ?? "");
		}

		public async Task DirectoryCopy(StoragePath path, StoragePath dst, CancellationToken ct = default)
		{
			var srcMapped = MapPath(path).TrimEnd('/') + "/";
			var dstMapped = MapPath(dst).TrimEnd('/') + "/";
			var response = await Client.Copy(srcMapped, dstMapped, new CopyParameters
			{
				CancellationToken = ct,
				Overwrite = true
			});
			if (!response.IsSuccessful)
				ThrowWebDavError($"{srcMapped} -> {dstMapped}", response.Description ?? "");
		}

		public async Task<Stream> StreamRange(StoragePath src, long offset, long? length = null, CancellationToken ct = default)
		{
			if (offset < 0)
				throw new ArgumentOutOfRangeException(nameof(offset), "Offset cannot be negative");
			if (length.HasValue && length.Value < 0)
				throw new ArgumentOutOfRangeException(nameof(length), "Length cannot be negative");

			var mappedPath = MapPath(src);
			string rangeHeader;
			if (length.HasValue)
			{
				// The HTTP range end is inclusive, so offset 10 with length 5 gives "bytes=10-14";
				// without a length the range runs to the end of the file.
				var endByte = offset + length.Value - 1;
				rangeHeader = $"bytes={offset}-{endByte}";
			}
			else
			{
				rangeHeader = $"bytes={offset}-";
			}
			using var resp = await Client.GetRawFile(mappedPath, new GetFileParameters
			{
				CancellationToken = ct,
				Headers = new Dictionary<string, string>
				{
					["Range"] = rangeHeader
				}
			});
			if (!resp.IsSuccessful)
			{
				// A 404 becomes FileNotFoundException instead of the generic error used elsewhere.
				if (resp.StatusCode == 404)
					throw new FileNotFoundException($"File not found: {src}");
				ThrowWebDavError(mappedPath, resp.Description ?? "");
			}

			// Important: returned stream must be independent of the response for use by the caller
			var ms = new MemoryStream();
			// The response is disposed when the method exits, so the body is fully buffered in
			// memory and rewound before being returned.
			await resp.Stream!.CopyToAsync(ms, ct);
			ms.Position = 0;
			return ms;
		}

		/// <summary>
		/// Builds an absolute server path. For example, BasePath "files/me" with segments
		/// ["a","b.txt"] gives "/files/me/a/b.txt", and the root maps to "/files/me".
		/// </summary>
		private string MapPath(StoragePath path) => path.IsRoot
			? "/" + BasePath
			: "/" + BasePath + "/" + string.Join("/", path.Segments);

		/// <summary>
		/// Always throws. CallerMemberName fills in the calling method's name unless one is passed
		/// explicitly, as DirectoryList and DirectoryDelete do.
		/// </summary>
		private static void ThrowWebDavError(string path, string description, [System.Runtime.CompilerServices.CallerMemberName] string method = null!)
		=> throw new Exception($"{method} failed for '{path}': {description}");
	}
}
