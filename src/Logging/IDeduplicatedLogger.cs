using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;

namespace CdbIngestService.Logging
{
    /// <summary>
    /// IDeduplicatedLogger
    /// </summary>
    public interface IDeduplicatedLogger<T>
    {
        /// <summary>
        /// ShouldLog
        /// </summary>
        /// <param name="suppressFor"></param>
        /// <param name="ex"></param>
        /// <param name="discriminator"></param>
        /// <returns></returns>
        public bool ShouldLog(TimeSpan suppressFor, Exception ex, int discriminator = 0);


        /// <summary>
        /// LogErrorDeduplicated
        /// </summary>
        /// <param name="message"></param>
        /// <param name="suppressFor"></param>
        /// <param name="ex"></param>
        /// <param name="discriminator"></param>
        void LogErrorDeduplicated(string message, TimeSpan suppressFor, Exception ex, int discriminator = 0);
    }
}
