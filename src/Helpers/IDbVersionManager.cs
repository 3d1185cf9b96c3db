namespace CdbIngestService.Helpers
{
    /// <summary>
    /// IDbVersionManager
    /// </summary>
    public interface IDbVersionManager
    {
        /// <summary>
        /// IsVerSupported
        /// </summary>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        /// <returns></returns>
        bool IsVerSupported(int major, int minor);
    }


}
