namespace CdbIngestService.Configuration
{
    /// <summary>
    /// Tuning limits for the request queue workers; these defaults apply when configuration does
    /// not set a value.
    /// </summary>
    public class IngestServiceOptions
    {
        /// <summary>
        /// Number of maximum attempts to insert soap request, it must be greater then 0. Default value 2
        /// </summary>
        public int RetryCountLimit { get; set; } = 2;
        /// <summary>
        /// Number of parallel threads which process request queue. Default value 4. Must be 1-128 (if there are dependencies between requests SQL server may throw "dead locking" error, so there must be only one thread, if us new database connection on each event)
        /// </summary>
        public int DegreeOfParallelism { get; set; } = 4;
        /// <summary>
        /// Allowed queue lenth to process. Error will be thrown If queue lenth > RequestsInQueueLimit parameter. Default value 1000. Must be greater then 0
        /// </summary>
        public int RequestsInQueueLimit { get; set; } = 1000;
        /// <summary>
        /// Suppress logging same errors during this period of minutes. To prevent error log overlooding. Default value 5 min. Must be greater then 0
        /// </summary>
        public int SuppressDuplicateErrorsForMinutes { get; set; } = 5;

    }
}
