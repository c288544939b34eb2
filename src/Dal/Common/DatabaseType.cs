namespace Torvonix.Dal.Common
{
    /// <summary>
    /// Enum type for all the kind of database supported with codebase torvonix supports
    /// If new type is to be added this enum should be updated first.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Unknown is 0, so an unset field reads as Unknown. The remaining members follow as 1 to
        /// 7.
        /// </summary>
        Unknown = 0,
        Codebase,
        SQLServer,
        SQLServerCe,
        Oracle,
        MySQL,
        Odbc,
        OLEDB
    }
}
