namespace CdbIngestService.Database
{
    /// <summary>
    /// These numeric values are written to the database, so existing numbers must not change.
    /// </summary>
    public enum DbEventLogType
    {
        Unknown = 1,
        DBViewerLogInOut = 2,
        DBViewerAlarmSigConfirm = 3,
        CdbIngestServiceErrors = 4,
    }

    public enum DbEventLogLevel
    {
        Information = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>
    /// Identifies where stored data came from; the values are persisted, so new members need new
    /// numbers and existing ones must keep theirs.
    /// </summary>
    public enum SourceTypeEnum
    {
        /// <summary>
        /// Parse format: csv, mdbf, bin
        /// </summary>
        MsFile = 1,
        /// <summary>
        /// Parse format: xml(web, evt, mmap), txt(web, evt), etc
        /// </summary>
        SoapServer = 2,
        /// <summary>
        /// Parse format: bin, xml, comp, csv + dialin/script/modem report files
        /// </summary>
        LoggerFile = 3,
        /// <summary>
        /// Parse format: csv
        /// </summary>
        MultiloggerFile = 4,
        /// <summary>
        /// Datalink3 sync service data
        /// </summary>
        Datalink = 5,
        /// <summary>
        /// Parse format: csv
        /// </summary>
        ULoggerFile = 6,
    }
}
