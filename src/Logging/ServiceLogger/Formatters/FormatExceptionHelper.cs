/*
 * Turns an exception into text. With stack traces it returns the full ToString output. Without
 * them it recursively writes the type name and message of the exception and each nested inner one,
 * indented two spaces per nesting level.
 */
using System.Text;

namespace CdbIngestService.Logging.ServiceLogger.Formatters;

public class FormatExceptionHelper
{
    public static string FormatException(Exception exception, bool includeStackTrace)
    {
        if (includeStackTrace)
        {
            return exception.ToString();
        }

        var sb = new StringBuilder();
        AppendExceptionWithoutStackTrace(sb, exception, level: 0);

        return sb.ToString().TrimEnd();
    }

    private static void AppendExceptionWithoutStackTrace(StringBuilder sb, Exception exception, int level)
    {
        // Level 0 has no indent and level 1 has two spaces, so the "--->" header lines up with its
        // parent while the inner exception is indented under it.
        var indent = new string(' ', level * 2);

        sb.Append(indent);
        sb.Append(exception.GetType().FullName);
        sb.Append(": ");
        sb.AppendLine(exception.Message);

        // An aggregate lists every inner exception, numbered from 1, and then returns. Its
        // InnerException is the first of those, so it is not printed a second time.
        if (exception is AggregateException aggregate)
        {
            for (var i = 0; i < aggregate.InnerExceptions.Count; i++)
            {
                sb.Append(indent);
                sb.AppendLine($"---> Inner exception #{i + 1}:");
                AppendExceptionWithoutStackTrace(sb, aggregate.InnerExceptions[i], level + 1);
            }

            return;
        }

        if (exception.InnerException is not null)
        {
            sb.Append(indent);
            sb.AppendLine("---> Inner exception:");
            AppendExceptionWithoutStackTrace(sb, exception.InnerException, level + 1);
        }
    }
}
