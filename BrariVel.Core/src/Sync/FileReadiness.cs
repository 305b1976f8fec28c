using System.Diagnostics;

namespace BrariVel.Core.Sync;

/// <summary>
/// Decides when a writer has finished a file: it is non-empty and its length and write time have
/// not changed for <see cref="ReadinessOptions.StableDelay"/>.
/// </summary>
public sealed class FileReadiness(ReadinessOptions options)
{
    /// <summary>False once the file is gone, or when it has not settled within GiveUpAfter.</summary>
    public async Task<bool> IsReadyAsync(string path, CancellationToken ct = default)
    {
        var started = Stopwatch.GetTimestamp();
        var last = Stat(path);
        while (last is not null && Stopwatch.GetElapsedTime(started) < options.GiveUpAfter)
        {
            await Task.Delay(options.StableDelay, ct).ConfigureAwait(false);
            var now = Stat(path);
            if (now is { Length: > 0 } && now == last) return true;
            last = now;
        }
        return false;
    }

    private static (long Length, DateTime WriteUtc)? Stat(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }
}
