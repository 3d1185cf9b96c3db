/*
 * Writes each formatted message as one console line. A static lock shared by all instances keeps
 * lines from concurrent calls through this sink whole.
 */
namespace CdbIngestService.Logging.ServiceLogger.Sinks;

public sealed class ConsoleSink : ISink
{
    private static readonly object Lock = new();
    public SinkType SinkType => SinkType.Console;
    
    public void Write(LogEntry entry, string formattedMessage)
    {
        lock (Lock)
        {
            Console.WriteLine(formattedMessage);
        }
    }
}
