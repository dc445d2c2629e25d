/*
 * Implements StorageInterface over one S3 bucket by turning each StoragePath into an object key
 * under an optional base prefix and calling the AWS SDK for file, metadata, listing, link and
 * transfer operations. Instance operations that take a StoragePath start from MapPath, which joins
 * the segments, prepends the base prefix, checks the key and, for directories, ends it with one
 * slash; InverseMapPath turns a full key back into a path. Directories exist only as key prefixes,
 * so listing, copying and deleting a directory all start from ListObjectsWithPrefix, which pages
 * through every key below the prefix. An empty directory is kept visible by a '.placeholder'
 * object. Instance operations share one client built at construction, either the default AWS
 * client or one aimed at a custom endpoint.
 */
namespace StorageInterfaces
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;

    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon.S3.Transfer;
    using Amazon.Runtime;
    using Amazon.Runtime.Internal.Auth;
    using System.Security.AccessControl;

    public class S3Interface : StorageInterface
    {
        private readonly string Name;
        private readonly string Url;
        private readonly string BucketName;
        /// <summary>
        /// Key prefix put in front of every mapped key, stored without its leading slash; empty
        /// leaves keys at the top of the bucket.
        /// </summary>
        private readonly string BasePrefix;
        private readonly string AccessKey;
        private readonly string SecretKey;
        /// <summary>
        /// The one client, created in the constructor and used by every instance operation; it is
        /// never replaced.
        /// </summary>
        private readonly AmazonS3Client S3Client;

        /// <summary>
        /// Name of the marker object written under a directory prefix so that an otherwise empty
        /// directory still has a key and shows up in listings.
        /// </summary>
        private const string PLACEHOLDER = ".placeholder";

        /// <summary>
        /// Builds an interface for an explicit endpoint. The prefix is checked for control
        /// characters and length before one leading slash is cut, so "/backups/day" becomes
        /// "backups/day".
        /// </summary>
        public S3Interface(string name, string url, string bucket, string prefix, string accessKey, string secretKey)
        {
            this.Name = name;
            this.Url = url;
            this.BucketName = bucket;
            this.BasePrefix = SanitizetKeyCheck(prefix);
            this.AccessKey = accessKey;
            this.SecretKey = secretKey;

            // Remove leading slash from base prefix
            if (this.BasePrefix.StartsWith('/'))
            {
                this.BasePrefix = this.BasePrefix.Substring(1);
            }

            this.S3Client = CreateS3Client(this.Url, this.AccessKey, this.SecretKey);
        }

        public S3Interface(string s3Uri)
        {
            var uri = new Uri(s3Uri);
            if (uri.Scheme != "s3")
            {
                throw new Exception("invalid S3 URL");
            }

            // The full URI is kept as the name, which is what GetDisplayInfo returns for this
            // form.
            this.Name = s3Uri;
            this.Url = string.Empty;
            this.AccessKey = string.Empty;
            this.SecretKey = string.Empty;
            this.BucketName = uri.Host;
            this.BasePrefix = SanitizetKeyCheck(uri.AbsolutePath);

            // Remove leading slash from base prefix
            if (this.BasePrefix.StartsWith('/'))
            {
                this.BasePrefix = this.BasePrefix.Substring(1);
            }

            this.S3Client = CreateS3Client(this.Url, string.Empty, string.Empty);
        }

        /// <summary>
        /// An empty Url returns a client with the SDK's default settings and credentials. Otherwise
        /// the endpoint is set with path-style addressing, which puts the bucket in the URL path
        /// instead of the host name. Explicit keys are used only when both are non-empty; otherwise
        /// the SDK's default credentials apply with that endpoint.
        /// </summary>
        private static AmazonS3Client CreateS3Client(string Url, string AccessKey, string SecretKey)
        {
            if (string.IsNullOrEmpty(Url))
            {
                // Default = amazon
                return new AmazonS3Client();
            }

            var config = new AmazonS3Config
            {
                ServiceURL = Url,
                ForcePathStyle = true
            };

            if (!string.IsNullOrEmpty(AccessKey) && !string.IsNullOrEmpty(SecretKey))
            {
                return new AmazonS3Client(
                    new Amazon.Runtime.BasicAWSCredentials(AccessKey, SecretKey),
                    config
                );
            }

            return new AmazonS3Client(config);
        }

        public string GetName()
        {
            return this.Name;
        }

        /// <summary>
        /// With no custom endpoint only the name is returned; otherwise the endpoint, bucket,
        /// prefix and access key are joined, and the secret key is never included.
        /// </summary>
        public string GetDisplayInfo()
        {
            if (string.IsNullOrEmpty(this.Url))
            {
                return this.Name;
            }

            return $"S3 / {this.Url} / {this.BucketName} / {this.BasePrefix} / {this.AccessKey}";
        }

        /// <summary>
        /// Uses a metadata (HEAD) request, so no content is transferred; a 404 maps to false and
        /// any other S3 error is rethrown.
        /// </summary>
        public async Task<bool> FileExists(StoragePath path, CancellationToken ct = default)
        {
            var objectKey = this.MapPath(path);
            try
            {
                await this.S3Client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = this.BucketName,
                    Key = objectKey
                }, ct);

                return true;
            }
            catch (AmazonS3Exception ex)
            {
                if (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Replaces the object's user metadata by copying the object onto itself. With REPLACE the
        /// given dictionary becomes the whole set, so entries left out are dropped and an empty
        /// dictionary clears them all. A missing object makes the content-type read below throw
        /// before any copy is sent.
        /// </summary>
        public async Task SetMetadata(StoragePath path, IReadOnlyDictionary<string, string> metadata, CancellationToken ct = default)
        {
            string key = this.MapPath(path);

            // Use CopyObject to replace the metadata
            // We need to specify the source and destination as the same object
            var copyRequest = new CopyObjectRequest
            {
                SourceBucket = this.BucketName,
                SourceKey = key,
                DestinationBucket = this.BucketName,
                DestinationKey = key,
                MetadataDirective = S3MetadataDirective.REPLACE // This is crucial - tells S3 to replace metadata
            };

            // Copy all metadata entries to the copy request
            foreach (var item in metadata)
            {
                copyRequest.Metadata.Add(item.Key, item.Value);
            }

            // REPLACE also resets the content type unless it is sent again, so the object's own is
            // kept
            copyRequest.ContentType = (await this.S3Client.GetObjectMetadataAsync(this.BucketName, key, ct)).Headers.ContentType;

            // Execute the copy operation with the new metadata
            await this.S3Client.CopyObjectAsync(copyRequest, ct);
        }

        /// <summary>
        /// Returns a case-insensitive map of fixed fields (name, size, UTC times in round-trip ISO
        /// 8601 form, content type, unquoted ETag, checksums, expiry, storage class), followed by
        /// the object's user metadata. A user key that equals a fixed field name, ignoring case,
        /// overwrites that field. A missing object yields an empty map rather than an exception.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, string>> GetMetadata(StoragePath path, CancellationToken ct = default)
        {
            var objectKey = this.MapPath(path);
            try
            {
                var res = await this.S3Client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = this.BucketName,
                    Key = objectKey
                }, ct);


                // Fallbacks keep every value non-null: a missing content type becomes
                // application/octet-stream, a missing expiry becomes "Never" and a missing storage
                // class becomes Standard.
                var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Name"] = System.IO.Path.GetFileName(objectKey),
                    ["Size"] = res.ContentLength.ToString(),
                    ["ModifiedAt"] = res.LastModified.HasValue ? res.LastModified.Value.ToUniversalTime().ToString("o") : string.Empty,
                    ["ContentType"] = res.Headers.ContentType ?? "application/octet-stream",
                    ["ETag"] = res.ETag?.Trim('"') ?? string.Empty,
                    ["SHA1"] = res.ChecksumSHA1 ?? string.Empty,
                    ["SHA256"] = res.ChecksumSHA256 ?? string.Empty,
                    ["ExpiresAt"] = res.Expiration?.ExpiryDate.ToUniversalTime().ToString("o") ?? "Never",
                    ["StorageClass"] = res.StorageClass ?? S3StorageClass.Standard
                };

                // Add all S3 metadata entries (x-amz-meta-* headers)
                foreach (var key in res.Metadata.Keys)
                {
                    metadata[key] = res.Metadata[key];
                }

                return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(metadata);
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Object doesn't exist, return empty dictionary
                return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Any object under the directory prefix counts, including a placeholder, so a directory
        /// created empty exists; the whole prefix is listed to decide.
        /// </summary>
        public async Task<bool> DirectoryExists(StoragePath path, CancellationToken ct = default)
        {
            string fullPrefix = this.MapPath(path, true);

            var objects = await this.ListObjectsWithPrefix(fullPrefix, ct);
            return objects != null && objects.Count > 0;
        }

        /// <summary>
        /// Lists the keys under the prefix without a delimiter and folds them into immediate
        /// children. A key with no further slash is a file; otherwise its first segment is a
        /// directory whose count, summed size and newest time gather every object below it.
        /// Example: under "data/docs/", the keys a.txt (10 bytes), img/x.png (5) and img/y.png (7)
        /// give the file a.txt of size 10 and the directory img with count 2 and size 12.
        /// </summary>
        public async IAsyncEnumerable<StorageInterface.DirectoryListItem> DirectoryList(StoragePath path, string? nameRegexPattern = null, [EnumeratorCancellation] CancellationToken ct = default)
        {
            var fullPrefix = this.MapPath(path, true);

            Dictionary<string, (int childCount, ulong totalSize, DateTime lastModified)> children
                    = new Dictionary<string, (int childCount, ulong totalSize, DateTime lastModified)>();

            var objects = await this.ListObjectsWithPrefix(fullPrefix, ct);

            // The filter is matched against the child name only (a file name or a first segment),
            // never against the full key.
            var regex = nameRegexPattern != null ? new Regex(nameRegexPattern, RegexOptions.Compiled) : null;

            foreach (var o in objects)
            {
                // Remove prefix to get relative key
                var relativeKey = o.Item1;

                // Keys listed for a prefix start with it, and the cut leaves the part below this
                // directory, so "data/docs/img/x.png" becomes "img/x.png".
                if (relativeKey.StartsWith(fullPrefix))
                {
                    relativeKey = relativeKey.Substring(fullPrefix.Length);
                }
                // Skip this directory's placeholder; one in a subdirectory still lists that
                // subdirectory, so an empty folder shows
                if (relativeKey == PLACEHOLDER) continue;
                // This shouldn't happen normally, but skip empty keys
                if (string.IsNullOrEmpty(relativeKey)) continue;

                var size = o.Item2;
                var modifiedAt = o.Item3;

                // If key contains '/', it's in a subdirectory
                // Extract the first segment as the directory name
                if (!relativeKey.Contains('/'))
                {
                    // Direct file in this directory
                    if (regex == null || regex.IsMatch(relativeKey))
                    {
                        // A direct file is stored with a child count of 0, which later marks it as
                        // a file and keeps its size.
                        children[relativeKey] = (0, size, modifiedAt);
                    }
                }
                else
                {
                    // File in subdirectory - extract directory name
                    var firstSegment = relativeKey.Split('/')[0];

                    // Apply regex filter
                    if (regex == null || regex.IsMatch(firstSegment))
                    {
                        if (children.ContainsKey(firstSegment))
                        {
                            var current = children[firstSegment];
                            // The directory keeps the newest modification time among all the
                            // objects below it.
                            children[firstSegment] = (
                                current.childCount + 1,
                                current.totalSize + size,
                                modifiedAt > current.lastModified ? modifiedAt : current.lastModified
                            );
                        }
                        else
                        {
                            // The first object seen under a subdirectory starts its count at 1, so
                            // a subdirectory that holds only a marker still lists as a directory.
                            children[firstSegment] = (1, size, modifiedAt);
                        }
                    }
                }
            }

            foreach (var child in children)
            {
                ct.ThrowIfCancellationRequested();

                // A zero child count decides between file and directory, and directories report no
                // size even though a summed size was gathered. Items come out in the dictionary's
                // enumeration order, and cancellation is checked before each one.
                yield return new StorageInterface.DirectoryListItem(
                    path.Append(child.Key),
                    IsDirectory: child.Value.childCount != 0,
                    ModifiedAt: new DateTimeOffset(child.Value.lastModified.ToUniversalTime()),
                    CreatedAt: null,
                    Size: child.Value.childCount == 0 ? child.Value.totalSize : null
                );
            }
        }

        /// <summary>
        /// Follows continuation tokens until a response is no longer truncated, gathering (key,
        /// size, last-modified) from every page; a missing size becomes 0 and a missing time
        /// becomes DateTime.MinValue. The argument is a full key prefix with the base prefix
        /// included, not a StoragePath.
        /// </summary>
        public async Task<IReadOnlyList<(string, ulong, DateTime)>> ListObjectsWithPrefix(string fullPrefix, CancellationToken ct = default)
        {
            List<(string, ulong, DateTime)> objects = [];

            ListObjectsV2Request request = new ListObjectsV2Request
            {
                BucketName = this.BucketName,
                Prefix = fullPrefix
            };

            ListObjectsV2Response response;
            do
            {
                response = await this.S3Client.ListObjectsV2Async(request, ct);
                if (response.S3Objects == null) return Array.Empty<(string, ulong, DateTime)>();

                foreach (var entry in response.S3Objects)
                {
                    objects.Add((entry.Key, (ulong)(entry?.Size ?? 0), entry?.LastModified ?? DateTime.MinValue));
                }

                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);


            return objects;
        }

        /// <summary>
        /// The copy runs to completion before the delete, so a failed copy leaves the source in
        /// place; if the delete then fails, both objects remain.
        /// </summary>
        public async Task FileMove(StoragePath src, StoragePath dst, CancellationToken ct = default)
        {
            await FileCopy(src, dst, ct);
            await FileDelete(src, ct);
        }

        /// <summary>
        /// Copies through a multipart upload of server-side byte ranges, so the data never passes
        /// through this process. Only the content is carried over, because the initiate request
        /// sets no content type or user metadata from the source.
        /// </summary>
        public async Task FileCopy(StoragePath src, StoragePath dst, CancellationToken ct = default)
        {
            // Map paths to S3 keys
            string srcKey = this.MapPath(src);
            string dstKey = this.MapPath(dst);

            // Initiate multipart upload
            var initiateRequest = new InitiateMultipartUploadRequest
            {
                BucketName = this.BucketName,
                Key = dstKey
            };

            // The upload is started before the source is read, so a missing source fails inside
            // the try block and the started upload is then aborted.
            var initiateResponse = await this.S3Client.InitiateMultipartUploadAsync(initiateRequest, ct);
            var uploadId = initiateResponse.UploadId;

            try
            {
                // Get source object metadata
                var metadataResponse = await this.S3Client.GetObjectMetadataAsync(
                    this.BucketName, srcKey, ct);
                var objectSize = metadataResponse.ContentLength;

                // Copy parts
                var partETags = new List<PartETag>();
                long position = 0;
                // Example: a 1200 MiB source becomes parts 1, 2 and 3, covering bytes 0–536870911,
                // 536870912–1073741823 and 1073741824 up to the last byte, 1258291199.
                const long maxPartSize = 512 * 1024 * 1024; // 512 MB as specified

                // A zero-byte source has no range to copy, and an upload must be completed with at
                // least one part, so one empty part is uploaded for it.
                if (objectSize == 0)
                {
                    var partResponse = await this.S3Client.UploadPartAsync(new UploadPartRequest
                    {
                        BucketName = this.BucketName,
                        Key = dstKey,
                        UploadId = uploadId,
                        PartNumber = 1,
                        InputStream = new MemoryStream()
                    }, ct);
                    partETags.Add(new PartETag(1, partResponse.ETag));
                }

                // Part numbers follow the count of parts so far, starting at 1, and Math.Min clips
                // the last range to the final byte.
                while (position < objectSize)
                {
                    var copyRequest = new CopyPartRequest
                    {
                        DestinationBucket = this.BucketName,
                        DestinationKey = dstKey,
                        SourceBucket = this.BucketName,
                        SourceKey = srcKey,
                        UploadId = uploadId,
                        FirstByte = position,
                        LastByte = Math.Min(position + maxPartSize - 1, objectSize - 1),
                        PartNumber = partETags.Count + 1 // Valid part number from 1 to 10000
                    };

                    var copyResponse = await this.S3Client.CopyPartAsync(copyRequest, ct);
                    partETags.Add(new PartETag(copyResponse.PartNumber.GetValueOrDefault(), copyResponse.ETag));

                    position += maxPartSize;
                }

                // Complete multipart upload
                var completeRequest = new CompleteMultipartUploadRequest
                {
                    BucketName = this.BucketName,
                    Key = dstKey,
                    UploadId = uploadId,
                    PartETags = partETags
                };

                // The destination key changes only when this completion call succeeds.
                await this.S3Client.CompleteMultipartUploadAsync(completeRequest, ct);
            }
            catch (Exception e)
            {
                // Abort multipart upload on failure
                var abortRequest = new AbortMultipartUploadRequest
                {
                    BucketName = this.BucketName,
                    Key = dstKey,
                    UploadId = uploadId
                };

                // The abort is sent without the token, so it still runs after cancellation. If the
                // abort fails, both errors go out together in an AggregateException; if it
                // succeeds, the original exception is rethrown unchanged.
                try
                {
                    await S3Client.AbortMultipartUploadAsync(abortRequest);
                }
                catch (Exception ex)
                {
                    throw new AggregateException(e, ex);
                }

                throw;
            }
        }


        /// <summary>
        /// TransferUtility sends the stream and chooses between a single request and a multipart
        /// upload. Progress is reported as a fraction from 0 to 1, so 25 of 100 bytes reports 0.25.
        /// Events without a known total are skipped to avoid dividing by zero.
        /// </summary>
        public async Task Upload(Stream localSrc, StoragePath dst, IProgress<double>? onProgress = null, CancellationToken ct = default(CancellationToken))
        {
            var key = this.MapPath(dst);

            var transferUtility = new TransferUtility(this.S3Client);
            var request = new TransferUtilityUploadRequest
            {
                InputStream = localSrc,
                BucketName = this.BucketName,
                Key = key
            };

            // Add progress reporting if requested
            if (onProgress != null)
            {
                request.UploadProgressEvent += (_, e) =>
                {
                    if (e.TotalBytes > 0)
                    {
                        onProgress.Report((double)e.TransferredBytes / e.TotalBytes);
                    }
                };
            }

            // Upload the file
            await transferUtility.UploadAsync(request, ct);
        }

        /// <summary>
        /// Downloads into a temporary file first, then copies that file into the caller's stream at
        /// the stream's current position. The finally block deletes the temp file whether the
        /// transfer succeeded or failed. Progress covers only the file download, not the final
        /// copy.
        /// </summary>
        public async Task Download(StoragePath src, Stream localDst, IProgress<double>? onProgress = null, CancellationToken ct = default(CancellationToken))
        {
            var key = this.MapPath(src);

            var transferUtility = new TransferUtility(this.S3Client);

            // Create a temporary file to avoid memory issues with large files
            string tempFile = Path.GetTempFileName();

            try
            {
                var request = new TransferUtilityDownloadRequest
                {
                    BucketName = this.BucketName,
                    Key = key,
                    FilePath = tempFile
                };

                // Add progress reporting if requested
                if (onProgress != null)
                {
                    request.WriteObjectProgressEvent += (_, e) =>
                    {
                        if (e.TotalBytes > 0)
                        {
                            onProgress.Report((double)e.TransferredBytes / e.TotalBytes);
                        }
                    };
                }

                // Download to the temp file
                await transferUtility.DownloadAsync(request, ct);

                // Copy from temp file to the destination stream
                using (var fileStream = File.OpenRead(tempFile))
                {
                    await fileStream.CopyToAsync(localDst, ct);
                }
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Each batch method passes Helpers.RunBatch the items, a selector for each item's path
        /// (the destination for uploads, the source for downloads, moves and deletes), the
        /// single-item operation run with the token it is given, and the cancellation token.
        /// </summary>
        public IAsyncEnumerable<(StoragePath, Exception?)> UploadBatch(IAsyncEnumerable<(Stream, StoragePath, IProgress<double>?)> items, CancellationToken ct = default)
        {
            return Helpers.RunBatch(items, x => x.Item2, async (x, token) => await Upload(x.Item1, x.Item2, x.Item3, token), 16, ct);
        }

        public IAsyncEnumerable<(StoragePath, Exception?)> DownloadBatch(IAsyncEnumerable<(StoragePath, Stream, IProgress<double>?)> items, CancellationToken ct = default)
        {
            return Helpers.RunBatch(items, x => x.Item1, async (x, token) => await Download(x.Item1, x.Item2, x.Item3, token), 16, ct);
        }

        public IAsyncEnumerable<(StoragePath, Exception?)> FileMoveBatch(IAsyncEnumerable<(StoragePath, StoragePath)> items, CancellationToken ct = default)
        {
            return Helpers.RunBatch(items, x => x.Item1, async (x, token) => await FileMove(x.Item1, x.Item2, token), 16, ct);
        }

        public IAsyncEnumerable<(StoragePath, Exception?)> FileDeleteBatch(IAsyncEnumerable<StoragePath> items, CancellationToken ct = default)
        {
            return Helpers.RunBatch(items, x => x, async (x, token) => await this.FileDelete(x, token), 16, ct);
        }

        /// <summary>
        /// Builds a GET link signed with the client's credentials and valid for seven days. The
        /// signing call is synchronous, so cancellation is checked only once, before it, and the
        /// result is wrapped in a completed task.
        /// </summary>
        public Task<string> FileGetLink(StoragePath src, CancellationToken ct = default(CancellationToken))
        {
            ct.ThrowIfCancellationRequested();

            var key = this.MapPath(src);

            var request = new GetPreSignedUrlRequest
            {
                BucketName = this.BucketName,
                Key = key,
                Expires = DateTime.UtcNow.AddDays(7), // Default to 7 days expiration
                Verb = HttpVerb.GET,
                // Links default to https; an http endpoint only answers on http
                Protocol = this.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? Protocol.HTTP : Protocol.HTTPS
            };

            return Task.FromResult(this.S3Client.GetPreSignedURL(request));
        }

        // S3 URL format: s3://bucket-name/object/key/path
        // This method generates a presigned URL that allows temporary access to the S3 object
        public static string GetPresignedUrl(string s3Url)
        {
            // The method is static, so it ignores any instance's endpoint, keys and base prefix:
            // the host is the bucket and the path without leading slashes is the key, used as
            // given. The default client is disposed once the link is built, and a non-s3 scheme
            // returns an empty string instead of throwing.
            var uri = new Uri(s3Url);

            if (uri.Scheme != "s3")
            {
                return string.Empty;
            }

            string bucketName = uri.Host;
            string key = uri.AbsolutePath.TrimStart('/');

            // Create the S3 client with default AWS credentials
            using var s3Client = new AmazonS3Client();

            // Create the presigned URL request with a default 7-day expiration
            var request = new GetPreSignedUrlRequest
            {
                BucketName = bucketName,
                Key = key,
                Expires = DateTime.UtcNow.AddDays(7), // Standard 7-day expiration
                Verb = HttpVerb.GET
            };

            // Generate the presigned URL
            return s3Client.GetPreSignedURL(request);
        }
        /// <summary>
        /// Signs a PUT link for the mapped key that expires after the given duration from now,
        /// using the same HTTP/HTTPS choice as FileGetLink.
        /// </summary>
        public string GenerateUploadPresignedUrl(StoragePath objectKey, TimeSpan duration)
        {
            string key = this.MapPath(objectKey);

            var request = new GetPreSignedUrlRequest
            {
                BucketName = this.BucketName,
                Key = key,
                Expires = DateTime.UtcNow.Add(duration),
                Verb = HttpVerb.PUT,
                Protocol = this.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? Protocol.HTTP : Protocol.HTTPS
            };

            return this.S3Client.GetPreSignedURL(request);
        }

        /// <summary>
        /// Deletes the mapped key with one request and does not first check whether the object
        /// exists.
        /// </summary>
        public async Task FileDelete(StoragePath path, CancellationToken ct = default(CancellationToken))
        {
            string objectKey = this.MapPath(path);

            var request = new DeleteObjectRequest
            {
                BucketName = this.BucketName,
                Key = objectKey
            };

            await S3Client.DeleteObjectAsync(request, ct);
        }

        /// <summary>
        /// Writes the marker object under the directory prefix, so path a/b with base prefix data
        /// gives data/a/b/.placeholder; any status other than 200 OK raises an exception. Only that
        /// one object is written, and parent prefixes exist because a key sits below them.
        /// </summary>
        public async Task DirectoryCreate(StoragePath path, CancellationToken ct = default)
        {
            string objectKey = this.MapPath(path, isDirectory: true);

            objectKey += PLACEHOLDER;

            var putObjectRequest = new PutObjectRequest
            {
                BucketName = this.BucketName,
                Key = objectKey,
                ContentBody = "..."
            };
            var putObjectResponse = await S3Client.PutObjectAsync(putObjectRequest, ct);
            if (putObjectResponse.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception($"CreateDirectory: S3Client.PutObjectAsync.HttpStatusCode: {putObjectResponse.HttpStatusCode}");
            }
        }

        /// <summary>
        /// Lists every key under the prefix once and then deletes from that snapshot. Without
        /// recursion, any key other than this directory's own marker, including a subdirectory's
        /// marker, counts as content and raises IOException. An empty listing deletes nothing and
        /// does not throw.
        /// </summary>
        public async Task DirectoryDelete(StoragePath path, bool recursive = false, CancellationToken ct = default(CancellationToken))
        {
            string fullPrefix = MapPath(path, isDirectory: true);

            var objects = await ListObjectsWithPrefix(fullPrefix, ct);

            if (!recursive)
            {
                // In non-recursive mode, check if directory is empty (has only the placeholder file)
                bool hasNonPlaceholderFiles = objects.Any(o => o.Item1 != fullPrefix + PLACEHOLDER);

                if (hasNonPlaceholderFiles)
                {
                    throw new IOException($"Directory not empty: {path}");
                }
                else
                {
                    // Only has the placeholder, delete it
                    var placeholderObject = objects.FirstOrDefault(o => o.Item1 == fullPrefix + PLACEHOLDER);
                    // FirstOrDefault on a tuple returns a default tuple whose key is null, and
                    // that is how a missing marker is detected.
                    if (placeholderObject.Item1 != null)
                    {
                        await S3Client.DeleteObjectAsync(this.BucketName, placeholderObject.Item1, ct);
                    }
                }
            }
            else
            {
                // In recursive mode, delete all objects in batches
                const int batchSize = 512;

                // Keys are sent in groups of 512 per multi-object delete request, so 1300 keys
                // take three requests of 512, 512 and 276.
                for (int i = 0; i < objects.Count; i += batchSize)
                {
                    var batch = objects.Skip(i).Take(batchSize).Select(o => new KeyVersion { Key = o.Item1 }).ToList();

                    var multiObjectDeleteRequest = new DeleteObjectsRequest
                    {
                        BucketName = this.BucketName,
                        Objects = batch
                    };

                    await S3Client.DeleteObjectsAsync(multiObjectDeleteRequest, ct);
                }
            }

        }

        /// <summary>
        /// Copies the whole tree first and only then deletes the source recursively, so a failure
        /// during the copy leaves the source intact.
        /// </summary>
        public async Task DirectoryMove(StoragePath path, StoragePath dst, CancellationToken ct = default)
        {
            await DirectoryCopy(path, dst, ct);
            await DirectoryDelete(path, true, ct);
        }

        /// <summary>
        /// Copies the keys one by one from a single listing and rebuilds each destination key from
        /// the part below the source prefix. For example, with base prefix data, copying a to b
        /// turns data/a/x/y.txt into data/b/x/y.txt. Cancellation is checked before each object.
        /// </summary>
        public async Task DirectoryCopy(StoragePath path, StoragePath dst, CancellationToken ct = default)
        {
            // Get source and destination prefixes
            string srcPrefix = this.MapPath(path, isDirectory: true);
            string dstPrefix = this.MapPath(dst, isDirectory: true);

            // Get all objects in the source directory
            var objects = await ListObjectsWithPrefix(srcPrefix, ct);

            // Copy each object to the destination
            foreach (var (key, size, __) in objects)
            {
                ct.ThrowIfCancellationRequested();

                // Skip this directory's own placeholder; one in a subdirectory is copied so an
                // empty subdirectory is kept
                if (key == srcPrefix + PLACEHOLDER) continue;

                // Compute relative path from source
                string relativePath = key.Substring(srcPrefix.Length);
                string destinationKey = dstPrefix + relativePath;

                // A single copy is refused above 5 GB, so larger objects take the multipart copy
                if (size > 5UL * 1024 * 1024 * 1024)
                {
                    // The full keys are turned back into paths because FileCopy maps them again;
                    // InverseMapPath strips the base prefix that MapPath adds back.
                    await FileCopy(InverseMapPath(key), InverseMapPath(destinationKey), ct);
                    continue;
                }

                // Copy the object
                var copyRequest = new CopyObjectRequest
                {
                    SourceBucket = this.BucketName,
                    SourceKey = key,
                    DestinationBucket = this.BucketName,
                    DestinationKey = destinationKey
                };

                // With no metadata directive set, the copy keeps the source object's metadata.
                await S3Client.CopyObjectAsync(copyRequest, ct);
            }

            // Create empty directory placeholder if needed
            if (objects.Any(o => o.Item1.EndsWith(PLACEHOLDER)) && !objects.Any(o => !o.Item1.EndsWith(PLACEHOLDER)))
            {
                // Create empty directory placeholder if needed
                var putRequest = new PutObjectRequest
                {
                    BucketName = this.BucketName,
                    Key = dstPrefix + PLACEHOLDER,
                    ContentBody = "..."
                };

                // The marker is written only when the source held at least one key and every key
                // ends in .placeholder. For example, a source holding only data/a/.placeholder
                // gets data/b/.placeholder, while the loop itself copied nothing.
                await S3Client.PutObjectAsync(putRequest, ct);
            }
        }

        /// <summary>
        /// Reads the size with a metadata request first, so that a missing object becomes
        /// FileNotFoundException and the range can be clipped, then opens a ranged GET. The
        /// returned stream is the response body, which the caller reads and disposes.
        /// </summary>
        public async Task<Stream> StreamRange(StoragePath src, long offset, long? length = null, CancellationToken ct = default(CancellationToken))
        {
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset), "Offset cannot be negative");
            if (length.HasValue && length.Value < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length cannot be negative");

            // Convert to S3 path format
            string objectKey = this.MapPath(src);

            // Get the object's metadata to check size
            long objectSize;
            try
            {
                var metadataRequest = new GetObjectMetadataRequest
                {
                    BucketName = this.BucketName,
                    Key = objectKey
                };
                var metadataResponse = await S3Client.GetObjectMetadataAsync(metadataRequest, ct);
                objectSize = metadataResponse.ContentLength;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new FileNotFoundException($"File not found: {src}");
            }

            // Check if offset is valid
            if (offset > objectSize)
            {
                // An offset equal to the size is allowed and gets an empty stream below; only a
                // larger offset is rejected.
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset is beyond the end of the file");
            }

            // Calculate actual length to read
            long actualLength = length.HasValue ? Math.Min(offset + length.Value - 1, objectSize - 1) : objectSize - 1;

            // Special case: Empty range
            if (offset >= objectSize)
            {
                // This is reached only when the offset equals the size, since a larger offset
                // threw above.
                return new MemoryStream(); // Return empty stream
            }

            // Create GET request with range header
            var getRequest = new GetObjectRequest
            {
                BucketName = this.BucketName,
                Key = objectKey,
                ByteRange = new ByteRange(offset, actualLength)
            };

            // Execute the request and return the stream from the response
            var response = await S3Client.GetObjectAsync(getRequest, ct);
            // The range end is an inclusive byte index. For a 100-byte object, offset 10 with
            // length 20 gives bytes 10 to min(29, 99) = 29, which is 20 bytes; with no length the
            // range runs to byte 99.
            return response.ResponseStream;
        }

        /// <summary>
        /// Joins the base prefix and a key with one slash: prefix "data" with "a/b" gives
        /// "data/a/b", and with "/a/b" the doubled slash is collapsed, again giving "data/a/b". An
        /// empty key returns the prefix alone with no trailing slash, and an empty prefix returns
        /// the key unchanged, or "" for null.
        /// </summary>
        private string AddBasePrefix(string key)
        {
            var prefix = this.BasePrefix;
            if (string.IsNullOrEmpty(prefix)) return key ?? "";
            if (string.IsNullOrEmpty(key)) return prefix;
            if (!prefix.EndsWith('/')) prefix += "/";
            if (!key.StartsWith('/')) return prefix + key;
            return (prefix + key).Replace("//", "/");
        }

        /// <summary>
        /// Reverses AddBasePrefix for full keys: "data/a/b" with prefix "data" gives "a/b", and a
        /// key outside the prefix comes back unchanged.
        /// </summary>
        private string RemoveBasePrefix(string fullKey)
        {
            var prefix = this.BasePrefix;
            if (string.IsNullOrEmpty(prefix)) return fullKey;
            if (!prefix.EndsWith('/')) prefix += "/";
            if (fullKey.StartsWith(prefix)) return fullKey.Substring(prefix.Length);
            else return fullKey;
        }

        /// <summary>
        /// Rejects keys that contain ASCII control characters (0x00–0x1F or 0x7F) or that exceed
        /// 1024 bytes in UTF-8, where a multi-byte character counts by its encoded bytes. Null and
        /// empty keys are returned unchanged, and no key is ever altered.
        /// </summary>
        public static string SanitizetKeyCheck(string objectKey)
        {
            if (string.IsNullOrEmpty(objectKey)) return objectKey;

            if (Regex.IsMatch(objectKey, @"[\x00-\x1F\x7F]"))
                throw new ArgumentException("S3 object key contains invalid control characters");

            var byteCount = Encoding.UTF8.GetBytes(objectKey);
            if (byteCount.Length > 1024)
                throw new ArgumentException($"S3 key exceeds 1024 byte limit (actual: {byteCount.Length} bytes)");

            return objectKey; // All checks passed
        }

        /// <summary>
        /// Converts a StoragePath to an S3 object key
        /// </summary>
        /// <param name="path">The StoragePath to convert</param>
        /// <param name="isDirectory">Whether this path represents a directory</param>
        /// <returns>S3 object key</returns>
        private string MapPath(StoragePath path, bool isDirectory = false)
        {
            // Handle empty paths
            string key;
            // The root maps to the base prefix alone, or to "" when there is none.
            if (path.IsRoot)
            {
                key = SanitizetKeyCheck(this.AddBasePrefix(""));
            }
            else
            {
                // Join path segments with forward slashes
                string rawPath = string.Join("/", path.Segments);

                // Sanitize and prepend base prefix
                key = SanitizetKeyCheck(this.AddBasePrefix(rawPath));
            }

            // Ensure directory paths end with a slash
            if (isDirectory)
            {
                // Leading and trailing slashes are trimmed before one slash is appended, so "a/b"
                // and "a/b/" both become "a/b/". The root with an empty base prefix stays "", the
                // prefix of every key in the bucket.
                key = key.Trim('/');
                return key.Length == 0 ? key : key + "/";
            }

            // File keys are returned exactly as built, so base prefix data with path a/b.txt gives
            // data/a/b.txt, with no trailing slash.
            return key;
        }

        /// <summary>
        /// Turns a full key back into a path by checking the key, stripping the base prefix and
        /// splitting on slashes, so data/a/b.txt with prefix data gives the segments a and b.txt.
        /// </summary>
        private StoragePath InverseMapPath(string objectKey)
        {
            objectKey = SanitizetKeyCheck(objectKey);
            return new StoragePath(RemoveBasePrefix(objectKey).Split("/"));
        }
    }
}
