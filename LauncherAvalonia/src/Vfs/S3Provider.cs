/*
 * Maps a virtual folder tree onto the keys of one S3 bucket, under an optional key prefix. It
 * lists, searches, stats, streams, copies, moves, deletes, creates folders and renames. ToKey
 * turns a path into a key and FromKey turns it back, and each returned entry carries a path of the
 * form cloud:account:path. Folders exist only as key prefixes, sometimes marked by an empty object
 * whose key ends in '/'. Search, recursive delete and rename page through every key under a prefix
 * with continuation tokens, and move and rename copy first and delete afterwards.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs;

public sealed class S3Provider : IFileSystemProvider, IServerSearch
{
    public string Scheme => "s3";

    public FsCaps Caps =>
        FsCaps.List | FsCaps.Read | FsCaps.Write | FsCaps.Delete | FsCaps.Mkdir |
        FsCaps.Rename | FsCaps.Move | FsCaps.ServerCopy | FsCaps.RangeRead | FsCaps.Properties;

    private readonly AmazonS3Client _s3;
    private readonly string _accountId;
    private readonly string _bucket;
    private readonly string _prefix;

    public S3Provider(string accountId, string bucket, string prefix,
        string accessKey, string secretKey, string endpoint, string region)
    {
        _accountId = accountId;
        _bucket = bucket;
        // A null prefix becomes empty, which means the bucket root. Outer slashes are trimmed so
        // ToKey can join the prefix and the path with exactly one '/'.
        _prefix = (prefix ?? "").Trim('/');

        var creds = new BasicAWSCredentials(accessKey, secretKey);
        AmazonS3Config cfg;
        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            // With a custom endpoint, path-style addressing puts the bucket in the URL path rather
            // than in the host name. Request checksums are computed, and response checksums
            // validated, only when an operation requires them.
            cfg = new AmazonS3Config
            {
                ServiceURL = endpoint,
                ForcePathStyle = true,
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
            };
        }
        else
        {
            // Without an endpoint, the named region is used, or us-east-1 when the name is blank.
            var ep = string.IsNullOrWhiteSpace(region) ? RegionEndpoint.USEast1 : RegionEndpoint.GetBySystemName(region);
            cfg = new AmazonS3Config { RegionEndpoint = ep };
        }
        _s3 = new AmazonS3Client(creds, cfg);
    }

    /// <summary>
    /// With prefix "data", the path "/a/b/" and dir true, the key is "data/a/b/". With an empty
    /// prefix, "/" gives "" and no slash is added, so the root refers to the whole bucket.
    /// </summary>
    private string ToKey(string path, bool dir = false)
    {
        var p = path.Trim('/');
        var key = string.IsNullOrEmpty(_prefix) ? p : (string.IsNullOrEmpty(p) ? _prefix : _prefix + "/" + p);
        if (dir && !string.IsNullOrEmpty(key)) key += "/";
        return key;
    }
    private string FromKey(string key)
    {
        // This drops the prefix and the slash after it. For "data/a/b/" it gives "a/b", then
        // "/a/b". Math.Min keeps a key equal to the prefix, such as "data", from overrunning and
        // yields "/".
        string rel = !string.IsNullOrEmpty(_prefix) ? key.Substring(Math.Min(key.Length, _prefix.Length + 1)) : key;
        rel = rel.TrimEnd('/');
        return "/" + rel;
    }

    private string MakeVirtual(string backendPath) => "cloud:" + _accountId + ":" + backendPath;

    /// <summary>
    /// The trailing slash is trimmed first, so "/a/b/" yields "b" rather than an empty name.
    /// </summary>
    private string BackendName(string backendPath) =>
        Path.GetFileName(backendPath.TrimEnd('/'));

    public async Task<IReadOnlyList<VfsEntry>> ListAsync(string path, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // With the '/' delimiter, deeper keys collapse into CommonPrefixes, which become folder
        // entries. Only the objects directly under the prefix come back as files.
        var prefix = ToKey(path, dir: true);
        var result = new List<VfsEntry>();
        string? token = null;
        int count = 0;
        do
        {
            var req = new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = prefix,
                Delimiter = "/",
                ContinuationToken = token
            };
            var resp = await _s3.ListObjectsV2Async(req, ct);
            foreach (var cp in resp.CommonPrefixes)
            {
                var name = cp.TrimEnd('/').Split('/').Last();
                if (string.IsNullOrEmpty(name)) continue;
                var sub = FromKey(cp);
                result.Add(new VfsEntry(name, MakeVirtual(sub), true, 0, DateTime.MinValue));
            }
            foreach (var o in resp.S3Objects)
            {
                // This skips the folder's own marker object, whose key equals the listing prefix.
                if (o.Key == prefix) continue;
                var name = o.Key.Split('/').Last();
                if (string.IsNullOrEmpty(name)) continue;
                var sub = FromKey(o.Key);
                result.Add(new VfsEntry(name, MakeVirtual(sub), false, o.Size, o.LastModified, false, o.ETag?.Trim('"')));
            }
            // The running total counts the raw items on each page, including any skipped above.
            count += resp.S3Objects.Count + resp.CommonPrefixes.Count;
            progress?.Report(count);
            token = resp.NextContinuationToken;
        } while (token != null);
        return result;
    }

    public Task<bool> SupportsSearchAsync(CancellationToken ct) => Task.FromResult(true);

    public async Task<IReadOnlyList<VfsEntry>> ServerSearchAsync(string backendDir, string keyword, CancellationToken ct)
    {
        // There is no delimiter here, so the whole subtree is walked. A folder is found only if a
        // marker object ending in '/' exists for it. Matching is a case-insensitive substring test
        // on the last segment, and results stop at 5000 hits.
        var scope = ToKey(backendDir, dir: true);
        var hits = new List<VfsEntry>();
        string? token = null;
        do
        {
            var req = new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = scope,
                ContinuationToken = token
            };
            var resp = await _s3.ListObjectsV2Async(req, ct);
            foreach (var o in resp.S3Objects)
            {
                ct.ThrowIfCancellationRequested();
                if (o.Key == scope) continue;
                bool isDir = o.Key.EndsWith('/');
                var name = o.Key.TrimEnd('/').Split('/').Last();
                if (string.IsNullOrEmpty(name)) continue;
                if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    var sub = FromKey(o.Key);
                    hits.Add(isDir
                        ? new VfsEntry(name, MakeVirtual(sub), true, 0, DateTime.MinValue)
                        : new VfsEntry(name, MakeVirtual(sub), false, o.Size, o.LastModified, false, o.ETag?.Trim('"')));
                    if (hits.Count >= 5000) return hits;
                }
            }
            token = resp.NextContinuationToken;
        } while (token != null);
        return hits;
    }

    public async Task<VfsStat?> StatAsync(string path, CancellationToken ct)
    {
        var key = ToKey(path, dir: false);
        // The bucket root has no key of its own to ask about; it always exists.
        if (key.Length == 0) return new VfsStat(true, 0, DateTime.MinValue);
        try
        {
            // A HEAD request on the exact key reports a file. On a 404, one key listed under path
            // + "/" is enough to report a folder; finding none returns null.
            var meta = await _s3.GetObjectMetadataAsync(_bucket, key, ct);
            return new VfsStat(false, meta.ContentLength, meta.LastModified, meta.ETag?.Trim('"'));
        } catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = ToKey(path, dir: true), MaxKeys = 1 };
            var resp = await _s3.ListObjectsV2Async(req, ct);
            if (resp.S3Objects.Count > 0 || resp.CommonPrefixes.Count > 0) return new VfsStat(true, 0, DateTime.MinValue, null);
            return null;
        }
    }

    public async Task<Stream> OpenReadAsync(string path, CancellationToken ct)
    {
        // The returned stream is the body of the GET response, read as it arrives.
        var resp = await _s3.GetObjectAsync(_bucket, ToKey(path, dir: false), ct);
        return resp.ResponseStream;
    }

    public Task<Stream> OpenWriteAsync(string path, long? length, CancellationToken ct)
    {
        var key = ToKey(path, dir: false);
        // No request is sent here; the upload is left to S3WriteStream, which is given the client,
        // bucket, key and expected length.
        return Task.FromResult<Stream>(new S3WriteStream(_s3, _bucket, key, length));
    }

    public async Task CopyAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct)
    {
        // This is a server-side copy of one object within the same bucket. Progress is reported
        // once, as 1 of 1, after the copy completes.
        var req = new CopyObjectRequest
        {
            SourceBucket = _bucket,
            SourceKey = ToKey(src),
            DestinationBucket = _bucket,
            DestinationKey = ToKey(dst)
        };
        await _s3.CopyObjectAsync(req, ct);
        p?.Report(new TransferProg(1, 1));
    }

    public async Task MoveAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct)
    {
        // The source is deleted only after the copy returns. If the copy throws, the source
        // remains.
        await CopyAsync(src, dst, p, ct);
        await _s3.DeleteObjectAsync(_bucket, ToKey(src), ct);
    }

    public async Task DeleteAsync(string path, bool recursive, CancellationToken ct)
    {
        if (recursive)
        {
            // All keys under the folder prefix are listed without a delimiter and deleted one page
            // at a time. If the batch request throws an S3 error, the same page is deleted key by
            // key. A non-recursive delete removes only the exact key, which for a folder path has
            // no trailing slash.
            var prefix = ToKey(path, dir: true);
            string? token = null;
            do
            {
                var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix, ContinuationToken = token };
                var resp = await _s3.ListObjectsV2Async(req, ct);
                if (resp.S3Objects.Count > 0)
                {
                    try
                    {
                        var del = new DeleteObjectsRequest
                        {
                            BucketName = _bucket,
                            Objects = resp.S3Objects.Select(o => new KeyVersion { Key = o.Key }).ToList()
                        };
                        await _s3.DeleteObjectsAsync(del, ct);
                    }
                    catch (AmazonS3Exception)
                    {
                        foreach (var o in resp.S3Objects) await _s3.DeleteObjectAsync(_bucket, o.Key, ct);
                    }
                }
                token = resp.NextContinuationToken;
            } while (token != null);
        }
        else
        {
            await _s3.DeleteObjectAsync(_bucket, ToKey(path), ct);
        }
    }

    public async Task MkdirAsync(string path, CancellationToken ct)
    {
        // An empty object whose key ends in '/' makes an empty folder show up in listings, and
        // StatAsync reports it as a folder.
        var key = ToKey(path, dir: true);
        var req = new PutObjectRequest { BucketName = _bucket, Key = key, ContentBody = "" };
        await _s3.PutObjectAsync(req, ct);
    }

    public async Task RenameAsync(string path, string newName, CancellationToken ct)
    {
        // Path.GetDirectoryName may return backslashes, so they are turned back into '/'. For
        // "/a/b" renamed to "new", dst is "/a/new". For "/b", the parent becomes "/" and dst is
        // "/new".
        var parent = Path.GetDirectoryName(path.TrimEnd('/'))?.Replace('\\', '/') ?? "/";
        var dst = parent.TrimEnd('/') + "/" + newName;
        // A folder is every key under its prefix, marker included; each is copied to the new
        // prefix before any source key is deleted.
        var srcPrefix = ToKey(path, dir: true);
        var dstPrefix = ToKey(dst, dir: true);
        var keys = new List<string>();
        string? token = null;
        do
        {
            var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = srcPrefix, ContinuationToken = token };
            var resp = await _s3.ListObjectsV2Async(req, ct);
            keys.AddRange(resp.S3Objects.Select(o => o.Key));
            token = resp.NextContinuationToken;
        } while (token != null);
        // When no key lies under the folder prefix, the path is treated as a single file and moved
        // directly.
        if (keys.Count == 0)
        {
            await MoveAsync(path, dst, null, ct);
            return;
        }
        foreach (var k in keys)
        {
            var copy = new CopyObjectRequest
            {
                SourceBucket = _bucket,
                SourceKey = k,
                DestinationBucket = _bucket,
                DestinationKey = dstPrefix + k.Substring(srcPrefix.Length)
            };
            await _s3.CopyObjectAsync(copy, ct);
        }
        // The source keys are deleted only after every copy succeeds. If a copy throws partway
        // through, the sources stay intact, but the copies already made remain at the destination.
        foreach (var k in keys) await _s3.DeleteObjectAsync(_bucket, k, ct);
    }

    /// <summary>
    /// This provider makes no thumbnails and always returns null.
    /// </summary>
    public Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken ct) => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Disposing the provider disposes the S3 client it created in the constructor.
    /// </summary>
    public void Dispose() => _s3.Dispose();
}
