/*
 * Collects everything written into an in-memory buffer and sends it to S3 as one PutObject request
 * when the stream is disposed, so nothing reaches the bucket before then. Synchronous and
 * asynchronous disposal both perform the upload, and a shared flag ensures only the first of them
 * does.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace LauncherAvalonia.Vfs;

/// Buffers writes in memory. On disposal, uploads the buffer to S3.
sealed class S3WriteStream : Stream
{
    private readonly AmazonS3Client _s3;
    private readonly string _bucket;
    private readonly string _key;
    private readonly MemoryStream _buf;
    private bool _uploaded;

    public S3WriteStream(AmazonS3Client s3, string bucket, string key, long? sizeHint)
    {
        _s3 = s3;
        _bucket = bucket;
        _key = key;
        // The hint only presizes the buffer and is capped at 128 MiB, which keeps the int cast in
        // range; the buffer still grows if more is written.
        _buf = sizeHint.HasValue
            ? new MemoryStream((int)Math.Min(sizeHint.Value, 128 * 1024 * 1024))
            : new MemoryStream();
    }

    public override bool CanWrite => true;
    public override bool CanRead  => false;
    public override bool CanSeek  => false;
    public override long Length   => _buf.Length;
    public override long Position { get => _buf.Position; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count) => _buf.Write(buffer, offset, count);

    public override void Flush() { }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override async ValueTask DisposeAsync()
    {
        // The flag is set before the request is sent, so a later Dispose or DisposeAsync call
        // skips the upload.
        if (!_uploaded)
        {
            _uploaded = true;
            // Rewinds so the request body starts at the first written byte instead of at the end
            // of the buffer.
            _buf.Position = 0;
            await _s3.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _bucket,
                Key = _key,
                InputStream = _buf,
            }).ConfigureAwait(false);
            await _buf.DisposeAsync().ConfigureAwait(false);
        }
        GC.SuppressFinalize(this);
    }

    protected override void Dispose(bool disposing)
    {
        // Runs only on explicit disposal, not from a finalizer, and blocks the caller until the
        // upload finishes.
        if (disposing && !_uploaded)
        {
            _uploaded = true;
            _buf.Position = 0;
            _s3.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _bucket,
                Key = _key,
                InputStream = _buf,
            }).GetAwaiter().GetResult();
            _buf.Dispose();
        }
        base.Dispose(disposing);
    }
}
