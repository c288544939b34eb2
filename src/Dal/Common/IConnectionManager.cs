using System;
using System.Data.Common;

namespace Torvonix.Dal.Common
{
    /// <summary>
    /// Interface to serve the connection object to various repositories.
    ///  All database must implement this interface.
    /// </summary>
    public interface IConnectionManager
    {
        #region Properties
        /// <summary>
        /// Get the connction request
        /// </summary>
        /// <param name="profile">Connection profile</param>
        /// <returns>An instance of DbConnection</returns>
        /// <exception cref="ArgumentException">If profile for given connection does not exists</exception>
        DbConnection this[ConnectionProfile profile] { get; }
        DbConnection this[int index] { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Registers a particular database type as default connections
        /// This database type connection would be used as default to all queries
        /// Use ConnectionProfile index from IConnection Manager
        /// </summary>
        /// <param name="profile">Connection to mark as default</param>
        void SetDefaultConnection(ConnectionProfile profile);

        /// <summary>
        /// Register connection for usage
        /// </summary>
        /// <param name="profile">New connection profile to register</param>
        void RegisterConnection(ConnectionProfile profile);

        /// <summary>
        /// Gets the connection profile handling connection string
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        ConnectionProfile GetProfileForConnection(string connectionString);

        /// <summary>
        /// Gets the connection profile at given index
        /// Use ConnectionProfile index from IConnectionManager
        /// </summary>
        /// <param name="index">index at which the connection is to be found</param>
        /// <returns>An instance of ConnectionProfile</returns>
        /// <exception cref="ArgumentException">If profile with index does not exists</exception>
        ConnectionProfile GetConnectionProfile(int index);


        /// <summary>
        /// Close the given connection - to be done at the very end of all operations
        /// </summary>
        void Close(ConnectionProfile profile);

        /// <summary>
        /// Close all connections
        /// </summary>
        void CloseAll();

        #region Common database operations
        /// <summary>
        /// Gets the data adapter for the database of default connection
        /// The default connection provider MUST be configured
        /// else NULL will be returned
        /// </summary>
        /// <param name="query"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        DbDataAdapter GetDataAdapter(string query, DbConnection connection);
        /// <summary>
        /// In ADO.NET a command with a transaction must run on that transaction's own connection,
        /// or execution throws.
        /// </summary>
        DbDataAdapter GetDataAdapter(string query, DbConnection connection, DbTransaction transsaction);
        /// <summary>
        /// Overloads without a connection work against the default set by SetDefaultConnection, so
        /// that call must happen first.
        /// </summary>
        DbDataAdapter GetDataAdapter(string query);
        /// <summary>
        /// The command already carries its own connection and any transaction.
        /// </summary>
        DbDataAdapter GetDataAdapter(DbCommand command);
        DbCommand GetDBCommand(string query, DbConnection connection);
        DbCommand GetDBCommand(string query, DbConnection connection, DbTransaction transaction);
        DbCommand GetDBCommand(string query);
        /// <summary>
        /// No connection is passed here; the command can only run on the connection the transaction
        /// was opened on.
        /// </summary>
        DbCommand GetDBCommand(string query, DbTransaction transaction);

        bool DeleteRecord(string tableName, object[] values, DbConnection connection);

        #endregion
        #endregion

    }
}
