/*
 * Describes a database connection by its connection string, provider invariant name and database
 * type, and resolves a DbProviderFactory for it once, in the constructor. SQL Server Compact
 * profiles always end up with SSCEFactory, which builds SqlCe objects directly. Other profiles get
 * the factory registered for the provider name, or null when that lookup fails. Static helpers
 * report provider invariant names, display names for a provider list, and whether SQL Server
 * Compact can run or is present, by trying to load its assembly by strong name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Torvonix.Dal.Common
{
    /// <summary>
    /// Represents a connection profile.
    /// </summary>
    public class ConnectionProfile
    {
        /// <summary>
        /// Private provider name.
        /// </summary>
        private string m_ProfiderName;
        /// <summary>
        /// Private connection string.
        /// </summary>
        private string m_ConnectionString;

        /// <summary>
        /// Private database type.
        /// </summary>
        private DatabaseType m_DatabaseType;
        /// <summary>
        /// Only the four-argument constructor sets this; otherwise it stays false.
        /// </summary>
        private bool m_ManagePooling;
        /// <summary>
        /// Resolved once in the constructor and never refreshed; may be null when no factory could
        /// be found.
        /// </summary>
        private DbProviderFactory m_Factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionProfile"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="provider">The provider.</param>
        /// <param name="type">The type.</param>
        public ConnectionProfile(string connectionString, string provider, DatabaseType type)
        {
            // Fields are assigned before the factory lookup because GetFactory reads the provider
            // name and database type from them.
            this.m_ConnectionString = connectionString;
            this.m_ProfiderName = provider;
            this.m_DatabaseType = type;
            // If GetFactory throws, only SQL Server profiles retry the registered-provider lookup,
            // and any exception from that retry leaves the constructor; every other type keeps a
            // null factory.
            try
            {
                m_Factory = GetFactory();
            }
            catch
            {
                if (type == DatabaseType.SQLServer)
                    m_Factory = DbProviderFactories.GetFactory(this.m_ProfiderName);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionProfile"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="provider">The provider.</param>
        /// <param name="type">The type.</param>
        /// <param name="managePooling">if set to <c>true</c> [manage pooling].</param>
        public ConnectionProfile(string connectionString, string provider, DatabaseType type, bool managePooling)
            : this(connectionString, provider, type)
        {
            this.m_ManagePooling = managePooling;
        }

        /// <summary>
        /// Gets the provider.
        /// </summary>
        /// <value>The provider.</value>
        public string Provider
        {
            get { return this.m_ProfiderName; }
        }

        public DbProviderFactory Factory
        {
            get { return m_Factory; }
        }
        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            get { return this.m_ConnectionString; }
        }

        /// <summary>
        /// Gets the type of the database.
        /// </summary>
        /// <value>The type of the database.</value>
        public DatabaseType DatabaseType
        {
            get { return this.m_DatabaseType; }
        }

        /// <summary>
        /// Gets a value indicating whether pooling will be manged manually by applications.
        /// </summary>
        /// <value><c>true</c> if ManagePooling; otherwise, <c>false</c>.</value>
        public bool ManagePooling
        {
            get { return m_ManagePooling; }
        }

        public static string ODBCProvider
        {
            get { return "System.Data.Odbc"; }
        }

        public static string OLEDBProvider
        {
            get { return "System.Data.OleDb"; }
        }
        public static string SqlServerProvider
        {
            get { return "System.Data.SqlClient"; }
        }

        public static string SqlServerCeProvider
        {
            get { return "System.Data.SqlServerCe"; }
        }

        public static string OracleProvider
        {
            get { return "System.Data.OracleClient"; }
        }

        public static string MySQLProvider
        {
            get { return "System.Data.MySqlClient"; }
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // Any object that is not a ConnectionProfile compares unequal.
            ConnectionProfile other = obj as ConnectionProfile;
            if (other == null) return false;
            // Equality rests on the connection string alone, ignoring case, so two profiles with
            // different providers or types but the same string are equal.
            return m_ConnectionString.Equals(other.m_ConnectionString, StringComparison.OrdinalIgnoreCase);
        }

        [System.Diagnostics.DebuggerHidden]
        internal DbProviderFactory GetFactory()
        {
            DbProviderFactory factory = null;
            try
            {
                factory = DbProviderFactories.GetFactory(m_ProfiderName);
                // For Compact profiles the registered factory is discarded even when the lookup
                // succeeds, so callers always get SSCEFactory.
                if (DatabaseType == DatabaseType.SQLServerCe)
                    factory = new SSCEFactory();
            }
            catch
            {
                // Reached when the provider name is not registered or the lookup throws; only the
                // Compact type gets a second attempt.
                switch (m_DatabaseType)
                {
                    case DatabaseType.SQLServerCe:
                        // Any failure here is swallowed, so factory keeps whatever was last
                        // assigned, possibly null.
                        try
                        {
                            factory = global::System.Data.SqlServerCe.SqlCeProviderFactory.Instance;
                            factory = new SSCEFactory();
                        }
                        catch
                        {
                        }
                        break;
                    default:
                        return null;
                }
            }
            return factory;
        }

        public static string[] GetDataProviders()
        {
            // Eight display names in a fixed order; callers that index into this list depend on
            // that order.
            return new global::System.Collections.Generic.List<String>
                {   "Default",
                    "Codebase",
                    "SQL Server",
                    "SQL Server compact edition",
                    "Oracle",
                    "My SQL",
                    "Odbc",
                    "OLEDB"
                }.ToArray();
        }


        public static bool IsSSCESupported()
        {
            // Compares only the major OS version number, so any Windows release at version 5 or
            // later passes.
            return Environment.OSVersion.Version.Major >= 5; 
        }

        public static bool IsSSCEInstalled()
        {
            // The pointer size reveals whether the process runs 64-bit.
            bool x64 = UIntPtr.Size == 8;//http://social.msdn.microsoft.com/Forums/eu/sqlce/thread/ea297360-2c37-488a-b9e0-517f79509b6c
            string version = x64 ? "3.5.1.0" //x64
                                :  "3.5.0.0";//86
            if (IsSSCEInstalled(version))
                return true;

            if (x64) return false;
            return IsSSCEInstalled("3.5.1.0");//last version
        }
        static bool IsSSCEInstalled(string version)
        {
            System.Reflection.Assembly assembly = null;
            // Loads by full strong name, so an assembly with another version or key does not
            // count; any load failure yields false.
            try
            {
                //System.Data.SqlServerCe, Version=3.5.1.0, Culture=neutral, PublicKeyToken= 89845dcd8080cc91 
                assembly = System.Reflection.Assembly.Load(
                        string.Format("{0}, Version={1}, Culture={2}, PublicKeyToken={3}",
                            ConnectionProfile.SqlServerCeProvider,
                            version,
                            "neutral",
                            "89845dcd8080cc91"));
            }
            catch { }
            return assembly != null;
        }
    }


    /// <summary>
    /// Only these five creators are overridden; every other factory member keeps the base
    /// DbProviderFactory behaviour.
    /// </summary>
    class SSCEFactory : DbProviderFactory {

        public override DbConnection CreateConnection() 
        { 
            return new global::System.Data.SqlServerCe.SqlCeConnection();
        }
 
        public override DbCommand CreateCommand() 
        { 
            return new global::System.Data.SqlServerCe.SqlCeCommand();
        }
 
        public override DbCommandBuilder CreateCommandBuilder()
        { 
            return new global::System.Data.SqlServerCe.SqlCeCommandBuilder();
        }
 
        public override DbDataAdapter CreateDataAdapter()
        { 
            return new global::System.Data.SqlServerCe.SqlCeDataAdapter();
        }
 
        public override DbParameter CreateParameter() 
        { 
            return new global::System.Data.SqlServerCe.SqlCeParameter();
        }
    }
}
