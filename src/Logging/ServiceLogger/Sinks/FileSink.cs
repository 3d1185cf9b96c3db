/*
 * Appends formatted log lines to a single file. The file path is resolved once, and the path and
 * startup rotation are redone only after an options change. The file is rotated into numbered
 * archives when it grows past a size limit. All work happens under one lock: each write resolves
 * the path if needed, opens the file in append mode, writes one line, closes it, and then checks
 * the size. Errors are swallowed, so logging problems never reach the caller.
 */
using Microsoft.Extensions.Options;
using CdbIngestService.Configuration;

namespace CdbIngestService.Logging.ServiceLogger.Sinks;

public sealed class FileSink : ISink, IDisposable
{
    private readonly IOptionsMonitor<FileSinkOptions> _optionsMonitor;
    private readonly IDisposable? _optionsChangeSubscription;

    private bool _initialized;
    private string _fixedPath = null!;
    private readonly object _sync = new();

    public FileSink(IOptionsMonitor<FileSinkOptions> options)
    {
        _optionsMonitor = options;
        // A configuration change clears the cached path. The next Write then resolves it again and
        // may run startup rotation again.
        _optionsChangeSubscription = _optionsMonitor.OnChange(_ =>
        {
            lock (_sync)
            {
                _initialized = false;
                _fixedPath = string.Empty;
            }
        });
    }

    public SinkType SinkType => SinkType.File;

    public void Write(LogEntry entry, string formattedMessage)
    {
        // Empty messages are skipped without touching or creating the file.
        if (string.IsNullOrEmpty(formattedMessage))
        {
            return;
        }

        try
        {
            // The lock keeps the open-append-close sequence, rotation and the options reset from
            // interleaving. Opening with FileShare.Read per message lets other processes read the
            // log in between writes.
            lock (_sync)
            {
                var options = _optionsMonitor.CurrentValue;
                EnsureInitialized(options);

                using (var fs = new FileStream(_fixedPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(fs, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine(formattedMessage);
                }

                // The size check runs after the write, so a file can go over the limit by one
                // message before it is rotated.
                RotateIfNeeded(_fixedPath, options);
            }
        }
        catch
        {
            // file logging must never break the service
        }
    }

    private void EnsureInitialized(FileSinkOptions options)
    {
        if (_initialized)
        {
            return;
        }

        var path = options.Path;

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path must not be empty.", nameof(path));
        }

        _fixedPath = path;

        // A relative path such as "logs/svc.log" is placed under the common application data
        // folder or under the program's base directory.
        if (!Path.IsPathFullyQualified(path))
        {
            var baseDir = options.ForRelativePathUseProgramData
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : AppContext.BaseDirectory;

            _fixedPath = Path.Combine(baseDir, path);
        }

        // A path ending in a directory separator has no file name and is rejected.
        if (string.IsNullOrEmpty(Path.GetFileName(_fixedPath)))
        {
            throw new ArgumentException("Path must include a file name.", nameof(path));
        }

        EnsureDirectoryExists(_fixedPath);

        // Startup rotation only archives an existing, non-empty file, so an empty leftover file is
        // reused as it is.
        if (options.RotateOnStartup && File.Exists(_fixedPath))
        {
            var fi = new FileInfo(_fixedPath);
            if (fi.Length > 0)
            {
                RotateFiles(_fixedPath, options);
            }
        }

        // The flag is set only after every step succeeds. If a step throws, initialization is
        // tried again on the next Write, and messages written meanwhile are lost because Write
        // swallows the exception.
        _initialized = true;
    }

    private static void EnsureDirectoryExists(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static string GetArchivePath(string path, int index)
    {
        var dir = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // The index goes before the extension, so "logs/svc.log" with index 2 becomes
        // "logs/svc.2.log".
        return Path.Combine(dir, $"{name}.{index}{ext}");
    }

    private void RotateIfNeeded(string path, FileSinkOptions options)
    {
        var limit = options.FileSizeLimitBytes;

        // A limit of zero or below turns off size-based rotation.
        if (limit <= 0)
        {
            return;
        }

        var fi = new FileInfo(path);
        if (!fi.Exists)
        {
            return;
        }

        if (fi.Length <= limit)
        {
            return;
        }

        RotateFiles(path, options);
    }

    private void RotateFiles(string path, FileSinkOptions options)
    {
        var retained = options.RetainedFileCount;
        if (retained < 0)
        {
            retained = 0;
        }

        // With no archives retained, the file is truncated in place instead of being renamed.
        if (retained == 0)
        {
            // just log, forget about history
            try
            {
                using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    // the file has been emptied
                }
            }
            catch
            {
                // ignore
            }

            return;
        }

        // remove the oldest historical file
        var oldestArchivePath = GetArchivePath(path, retained);
        // Deleting the highest-numbered archive first frees its name for the shift below.
        if (File.Exists(oldestArchivePath))
        {
            File.Delete(oldestArchivePath);
        }

        // shift: path.retained-1 -> retained, ..., path.1 -> 2
        for (var i = retained - 1; i >= 1; i--)
        {
            var from = GetArchivePath(path, i);
            var to = GetArchivePath(path, i + 1);

            if (File.Exists(from))
            {
                File.Move(from, to);
            }
        }

        // move the actual file to .1
        if (File.Exists(path))
        {
            var firstArchivePath = GetArchivePath(path, 1);
            File.Move(path, firstArchivePath);
        }

        // create a new empty actual file
        using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            // nothing wrote yet, so we only create a new file
        }
    }

    public void Dispose()
    {
        _optionsChangeSubscription?.Dispose();
    }
}
