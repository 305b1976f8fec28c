using System.Security.Cryptography;

namespace BrariVel.Core.Sync;

/// <summary>
/// Streams one shared-readable snapshot of a source photo to a local cache path so the program holding its write
/// lock elsewhere doesn't fail the sync, and the upload always reads a stable local file. One
/// streaming pass computes both the snapshot bytes and their SHA-256 hash; an inert, deterministic leaf.
/// </summary>
public static class SnapshotCache
{
    /// <summary>
    /// Streams <paramref name="source"/> (the source photo, opened shared-readable) to a cache file named by
    /// a fresh GUID (extension preserved) under <paramref name="cacheDir"/>, hashing in the same pass, then
    /// compares the remote size and last-write ticks before and after the copy: if either changed, or the byte
    /// count read differs from the captured size, it deletes the temp and returns <see langword="null"/> ("shifted
    /// during copy") rather than reporting a concurrent edit. Returns <see langword="null"/> (leaving
    /// nothing behind) on any I/O failure. A vanished or unreadable remote reports as ordinary missing.
    /// <paramref name="afterCopy"/> is an optional test-only hook run after the copy phase, before the shift
    /// re-check, that lets a test rewrite the source and synthesize a genuine mid-copy shift deterministically.
    /// </summary>
    public static Snapshot? TryTake(string source, string cacheDir, Action? afterCopy = null)
    {
        // Zero-length files are treated as missing too, so an empty or truncated-to-zero remote
        // never becomes a snapshot.
        if (!TryStat(source, out long sizeBefore, out long ticksBefore) || sizeBefore <= 0)
        {
            // Missing (or unreadable) remote: nothing to snapshot and nothing to deliver.
            return null;
        }

        // Declared outside the try so the catch can remove a partially written temp; it stays null
        // if the directory creation fails, which TryDelete accepts.
        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(cacheDir);
            // The GUID name means concurrent or repeated pulls of the same source never collide in
            // the cache, and keeping the extension lets later steps tell file types apart.
            tempPath = Path.Combine(cacheDir, Guid.NewGuid().ToString("N") + Path.GetExtension(source));

            long bytesCopied;
            string hashHex;
            using (var input = SourceFile.OpenShared(source))
            using (var output = File.Create(tempPath, 1 << 16, FileOptions.SequentialScan))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 16];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }

                // Taken from the output length rather than a running sum of reads; compared
                // against the pre-copy size below, so a file that grew or shrank between stat and
                // open is caught even if the restat matches.
                bytesCopied = output.Length;
                hashHex = Convert.ToHexStringLower(hash.GetHashAndReset());
            }

            // Runs after every stream is disposed, so a hook rewriting the source never contends
            // with this method's own handle.
            afterCopy?.Invoke();

            // Any one mismatch counts as a shift, including the source vanishing after the copy;
            // all four must agree to keep the snapshot.
            bool shift = !TryStat(source, out long sizeAfter, out long ticksAfter)
                      || sizeAfter != sizeBefore
                      || ticksAfter != ticksBefore
                      || bytesCopied != sizeBefore;
            if (shift)
            {
                // The pre-copy stat, the temp length, and the post-copy restat disagree: the remote was edited
                // (or vanished/started failing) mid-copy; discard this pull rather than report a concurrent edit.
                TryDelete(tempPath);
                return null;
            }

            // Precision note: the snapshot's mtime comes from the pre-copy stat, which the restat right after the
            // copy has just confirmed via NTFS 100 ns ticks. A rewrite that restores size and
            // last-write ticks but alters content is a sub-tick blind spot (vanishingly rare for photo files).
            return new Snapshot(tempPath, sizeBefore, new DateTimeOffset(ticksBefore, TimeSpan.Zero).ToUnixTimeMilliseconds(), hashHex);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDelete(tempPath);
            return null;
        }
    }

    /// <summary>Deletes a snapshot temp file by path, swallowing I/O failure so cleanup is opportunistic.
    /// Accepts a null/empty path so callers that track an optional temp need no prior guard.</summary>
    public static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Shared, tolerant size+last-write-ticks stat: false when the file is missing or inaccessible instead of
    // throwing, so the caller distinguishes "missing remote" from an I/O error (and the shift re-check reuses it).
    private static bool TryStat(string path, out long size, out long ticks)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                size = info.Length;
                // Example: ticks of 638000000000000000 convert to Unix milliseconds by dividing
                // the offset from the epoch by 10000, dropping sub-millisecond precision in the
                // returned snapshot but not in this comparison.
                ticks = info.LastWriteTimeUtc.Ticks;
                return true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // Zeroed outputs on failure; callers must check the return value, since a size of 0 is
        // also rejected as empty.
        size = 0;
        ticks = 0;
        return false;
    }
}
