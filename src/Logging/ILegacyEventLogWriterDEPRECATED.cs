using System;
using System.Diagnostics.Eventing.Reader;

namespace CdbIngestService.Logging
{
    /// <summary>
    /// Older event log writer interface, kept marked obsolete so any remaining use raises a
    /// compiler warning. The event id and category in LegacyEventIds go with it.
    /// </summary>
    [Obsolete]
    public interface ILegacyEventLogWriterDEPRECATED
    {
        /// <summary>
        /// WriteInformation
        /// </summary>
        /// <param name="value"></param>
        [Obsolete]
        void WriteInformation(string value);

        /// <summary>
        /// WriteWarning
        /// </summary>
        /// <param name="value"></param>
        [Obsolete]
        void WriteWarning(string value);

        /// <summary>
        /// WriteError
        /// </summary>
        /// <param name="value"></param>
        [Obsolete]
        void WriteError(string value);

    }

    /// <summary>
    /// LegacyEventIds
    /// </summary>
    public static class LegacyEventIds
    {
        /// <summary>
        /// GenericMessage
        /// </summary>
        public const int GenericMessage = 256;

        /// <summary>
        /// DldbSoapServerCategory
        /// </summary>
        public const short DldbSoapServerCategory = 1;
    }
}
