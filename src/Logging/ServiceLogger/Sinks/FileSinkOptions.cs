/*
 * Holds settings for the file sink, bound from ServiceLogger:Sinks:File. The defaults are the
 * relative path logs\log.txt, a 10 MiB size limit and three retained files.
 */
namespace CdbIngestService.Logging.ServiceLogger.Sinks;

public sealed class FileSinkOptions
{
    public string Path { get; set; } = @"logs\log.txt";
    public long FileSizeLimitBytes { get; set; } = 10 * 1024 * 1024;

    public int RetainedFileCount { get; set; } = 3;

    public bool RotateOnStartup { get; set; } = false;

    public bool ForRelativePathUseProgramData { get; set; } = false;
}
