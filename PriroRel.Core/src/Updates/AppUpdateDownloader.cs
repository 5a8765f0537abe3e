/*
 * Downloads an update installer into a directory and keeps it only after it passes size, header
 * and hash checks. DownloadAsync first validates the metadata: an absolute HTTPS URL on an allowed
 * host, an optional 64-hex SHA-256 and an optional declared size. It then streams the body into a
 * ".partial" file while hashing it, counting bytes and keeping its first two bytes.
 * ValidateDownloadedFile checks those results against the constructor's limits, and only then is
 * the partial file renamed to its final name. If anything throws, the partial file is deleted.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using PriroRel.Core.Api;

namespace PriroRel.Core.Updates;

public sealed class AppUpdateDownloader
{
    public const long DefaultMaxDownloadBytes = 512L * 1024 * 1024;
    public const long DefaultMinimumPeSizeBytes = 64L * 1024;

    private const int BufferSize = 64 * 1024;
    private static readonly string[] DefaultAllowedHosts = ["downloads.obvafen.example"];
    /// <summary>
    /// Used whenever no client is passed in; one static instance is shared by all downloaders.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private readonly HttpClient _httpClient;
    private readonly HashSet<string> _allowedHosts;
    private readonly long _maxDownloadBytes;
    private readonly long _minimumPeSizeBytes;

    public AppUpdateDownloader(
        HttpClient? httpClient = null,
        IEnumerable<string>? allowedHosts = null,
        long maxDownloadBytes = DefaultMaxDownloadBytes,
        long minimumPeSizeBytes = DefaultMinimumPeSizeBytes)
    {
        if (maxDownloadBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDownloadBytes), "Maximum download size must be positive.");
        }

        // The minimum must fit under the maximum, e.g. a 1 KiB maximum with the default 64 KiB
        // minimum is rejected.
        if (minimumPeSizeBytes <= 0 || minimumPeSizeBytes > maxDownloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumPeSizeBytes),
                "Minimum PE size must be positive and no larger than the download limit.");
        }

        _httpClient = httpClient ?? SharedHttpClient;
        _allowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null list falls back to the built-in host. Entries are normalised and de-duplicated by
        // the case-insensitive set, and an invalid entry throws.
        foreach (var allowedHost in allowedHosts ?? DefaultAllowedHosts)
        {
            _allowedHosts.Add(NormalizeAllowedHost(allowedHost));
        }

        // An explicitly empty list is rejected, since no URL could then pass ValidateUpdateUri.
        if (_allowedHosts.Count == 0)
        {
            throw new ArgumentException("At least one update host must be allowed.", nameof(allowedHosts));
        }

        _maxDownloadBytes = maxDownloadBytes;
        _minimumPeSizeBytes = minimumPeSizeBytes;
    }

    public async Task<string> DownloadAsync(
        AppUpdateInfo update,
        string destinationDirectory,
        IProgress<AppUpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

        // All metadata is checked before any request is sent or file touched.
        var sourceUri = ValidateUpdateUri(update.Url);
        var expectedHash = ParseExpectedHash(update.Sha256);
        ValidateExpectedSize(update.SizeBytes);

        var fileName = GetInstallerFileName(sourceUri);
        var destinationRoot = Path.GetFullPath(destinationDirectory);
        // The file name comes from the URL, so the resolved path is confirmed to stay inside the
        // destination before anything is written.
        var finalPath = Path.GetFullPath(Path.Combine(destinationRoot, fileName));
        EnsurePathIsInsideDirectory(destinationRoot, finalPath);
        var partialPath = finalPath + ".partial";
        var completed = false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, sourceUri);
            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // After automatic redirects RequestMessage holds the last URI requested, so a redirect
            // to a disallowed host or scheme is refused even before the status code is looked at.
            var finalUri = response.RequestMessage?.RequestUri ?? sourceUri;
            ValidateUpdateUri(finalUri.AbsoluteUri);
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength;
            // A Content-Length header lets an oversized body be rejected before any byte is read;
            // without it, the loop's own limits apply.
            ValidateResponseSize(contentLength, update.SizeBytes);
            Directory.CreateDirectory(destinationRoot);
            // Totals prefer the declared size, then Content-Length, and may be null.
            progress?.Report(new AppUpdateDownloadProgress(0, update.SizeBytes ?? contentLength));

            long bytesReceived = 0;
            int firstByte = -1;
            int secondByte = -1;
            byte[]? actualHash = null;
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using (var output = new FileStream(
                    partialPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    while (true)
                    {
                        var read = await input.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)
                            .ConfigureAwait(false);
                        if (read == 0)
                        {
                            break;
                        }

                        // Written as a subtraction so nothing overflows; bytesReceived never
                        // passes the limit, so the right side stays non-negative. With 10 bytes of
                        // room left, a 64 KiB read throws.
                        if (read > _maxDownloadBytes - bytesReceived)
                        {
                            throw new InvalidDataException($"Update exceeds the {_maxDownloadBytes}-byte download limit.");
                        }

                        if (update.SizeBytes is { } expected && read > expected - bytesReceived)
                        {
                            throw new InvalidDataException($"Update is larger than the declared {expected}-byte size.");
                        }

                        // Keeps the first two bytes for the MZ check. If the first read returns a
                        // single byte, the second comes from buffer[0] of the next read, when
                        // bytesReceived is 1.
                        if (bytesReceived == 0 && read > 0)
                        {
                            firstByte = buffer[0];
                        }

                        if (bytesReceived == 0 && read > 1)
                        {
                            secondByte = buffer[1];
                        }
                        else if (bytesReceived == 1 && read > 0)
                        {
                            secondByte = buffer[0];
                        }

                        hasher.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        bytesReceived += read;
                        progress?.Report(
                            new AppUpdateDownloadProgress(bytesReceived, update.SizeBytes ?? contentLength));
                    }

                    // The explicit using block closes the file before File.Move renames it.
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                actualHash = hasher.GetHashAndReset();
            }
            finally
            {
                // clearArray wipes the downloaded bytes before the buffer returns to the shared
                // pool.
                ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
            }

            // Any failure here leaves completed false, so the outer finally deletes the partial
            // file.
            ValidateDownloadedFile(bytesReceived, contentLength, update.SizeBytes, firstByte, secondByte, expectedHash, actualHash);
            File.Move(partialPath, finalPath, overwrite: true);
            completed = true;
            progress?.Report(new AppUpdateDownloadProgress(bytesReceived, update.SizeBytes ?? contentLength ?? bytesReceived));
            return finalPath;
        }
        finally
        {
            // Covers cancellation, HTTP errors and failed checks alike.
            if (!completed)
            {
                TryDelete(partialPath);
            }
        }
    }

    private Uri ValidateUpdateUri(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Update URL must be an absolute HTTPS URL.", nameof(url));
        }

        // URLs carrying user info are refused. The host is compared in its ASCII IdnHost form
        // after the same normalisation used for the allowed list.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !_allowedHosts.Contains(NormalizeHost(uri.IdnHost)))
        {
            throw new ArgumentException("Update URL host is not allowed.", nameof(url));
        }

        return uri;
    }

    private static string NormalizeAllowedHost(string host)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        var normalized = NormalizeHost(host);
        // Allowed entries must be bare host names; a path, a port separator or an unparseable form
        // throws.
        if (normalized.Contains('/') ||
            normalized.Contains(':') ||
            Uri.CheckHostName(normalized) == UriHostNameType.Unknown)
        {
            throw new ArgumentException($"Invalid allowed update host: {host}.", nameof(host));
        }

        return normalized;
    }

    private static string NormalizeHost(string host)
    {
        // Makes "Downloads.Example." and "downloads.example" compare equal.
        return host.Trim().TrimEnd('.').ToLowerInvariant();
    }

    private static string GetInstallerFileName(Uri sourceUri)
    {
        // The path is unescaped before its last segment is taken, so "/files/Setup%201.exe" gives
        // "Setup 1.exe".
        var fileName = Path.GetFileName(Uri.UnescapeDataString(sourceUri.AbsolutePath));
        if (string.IsNullOrWhiteSpace(fileName) ||
            !string.Equals(Path.GetExtension(fileName), ".exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("Update URL must point to a valid .exe installer.", nameof(sourceUri));
        }

        return fileName;
    }

    private static byte[]? ParseExpectedHash(string? sha256)
    {
        // With no hash given, the download is accepted without a digest comparison.
        if (string.IsNullOrWhiteSpace(sha256))
        {
            return null;
        }

        var trimmed = sha256.Trim();
        // A SHA-256 digest is 32 bytes, i.e. 64 hex digits; outer whitespace is trimmed, and any
        // other character fails.
        if (trimmed.Length != 64 || trimmed.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("SHA-256 must contain exactly 64 hexadecimal characters.", nameof(sha256));
        }

        return Convert.FromHexString(trimmed);
    }

    private void ValidateExpectedSize(long? expectedSize)
    {
        // A present declared size must fall within the same bounds enforced on the body.
        if (expectedSize is { } size && (size < _minimumPeSizeBytes || size > _maxDownloadBytes))
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedSize),
                $"Declared update size must be between {_minimumPeSizeBytes} and {_maxDownloadBytes} bytes.");
        }
    }

    private void ValidateResponseSize(long? contentLength, long? expectedSize)
    {
        // Responses without Content-Length skip this check; the byte count is still enforced while
        // reading and afterwards.
        if (contentLength is not { } length)
        {
            return;
        }

        if (length > _maxDownloadBytes || length < _minimumPeSizeBytes)
        {
            throw new InvalidDataException(
                $"HTTP content length {length} is outside the allowed update size range.");
        }

        if (expectedSize is { } expected && length != expected)
        {
            throw new InvalidDataException(
                $"HTTP content length {length} does not match declared size {expected}.");
        }
    }

    private void ValidateDownloadedFile(
        long bytesReceived,
        long? contentLength,
        long? expectedSize,
        int firstByte,
        int secondByte,
        byte[]? expectedHash,
        byte[]? actualHash)
    {
        // Each size source that is known must equal the bytes actually written.
        if (bytesReceived < _minimumPeSizeBytes)
        {
            throw new InvalidDataException(
                $"Downloaded update is smaller than the {_minimumPeSizeBytes}-byte minimum.");
        }

        if (contentLength is { } expectedContentLength && bytesReceived != expectedContentLength)
        {
            throw new InvalidDataException(
                $"Downloaded {bytesReceived} bytes but HTTP declared {expectedContentLength} bytes.");
        }

        if (expectedSize is { } expected && bytesReceived != expected)
        {
            throw new InvalidDataException(
                $"Downloaded {bytesReceived} bytes but update metadata declared {expected} bytes.");
        }

        // Windows PE files begin with "MZ"; a byte never seen stays -1 and fails here.
        if (firstByte != 'M' || secondByte != 'Z')
        {
            throw new InvalidDataException("Downloaded update is not a Windows PE executable (missing MZ header).");
        }

        // FixedTimeEquals takes the same time wherever the digests differ; a missing actual hash
        // fails whenever one was expected.
        if (expectedHash is not null &&
            (actualHash is null || !CryptographicOperations.FixedTimeEquals(expectedHash, actualHash)))
        {
            throw new InvalidDataException("Downloaded update SHA-256 does not match update metadata.");
        }
    }

    private static void EnsurePathIsInsideDirectory(string directory, string filePath)
    {
        var normalizedDirectory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Installer path escapes the destination directory.", nameof(filePath));
        }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because this runs from a finally block, where throwing would
        // replace the exception that caused the cleanup.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
