/*
 * Writes entries to the Windows event log under a fixed source name, using EventLog.WriteEvent
 * with an EventInstance that carries the event ID, category and entry type. The single-string
 * overloads all share one generic event ID and category from LegacyEventIds, while the params
 * overloads let the caller choose them. Every overload goes through the same static Write.
 */
using System.Diagnostics;

namespace CdbIngestService.Logging;

public sealed class LegacyEventLogWriterDEPRECATED : ILegacyEventLogWriterDEPRECATED
{
    public const string LogName = "Datalogging";
    public const string SourceName = "DldbSoapSrv";

    public void WriteInformation(string value) => Write(LegacyEventIds.GenericMessage, LegacyEventIds.DldbSoapServerCategory, EventLogEntryType.Information, value);
    public void WriteWarning(string value) => Write(LegacyEventIds.GenericMessage, LegacyEventIds.DldbSoapServerCategory, EventLogEntryType.Warning, value);
    public void WriteError(string value) => Write(LegacyEventIds.GenericMessage, LegacyEventIds.DldbSoapServerCategory, EventLogEntryType.Error, value);


    public void WriteInformation(int eventId, short categoryId, params string[] values) => Write(eventId, categoryId, EventLogEntryType.Information, values);
    public void WriteWarning(int eventId, short categoryId, params string[] values) => Write(eventId, categoryId, EventLogEntryType.Warning, values);
    public void WriteError(int eventId, short categoryId, params string[] values) => Write(eventId, categoryId, EventLogEntryType.Error, values);

    // typed Message values passed
    // win event defines categoryName by taskname so values.Length must correspond to individual rds facility event
    static void Write(int eventId, short categoryId, EventLogEntryType entryType, params string[] values)
    {
        var ei = new EventInstance(eventId, categoryId, entryType);
        // The strings in values become the insertion strings for the message resource that belongs
        // to eventId.
        EventLog.WriteEvent(SourceName, ei, values);
    }
}
