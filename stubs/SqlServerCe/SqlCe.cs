// Stand-in for SQL Server Compact's ADO.NET provider (System.Data.SqlServerCe), which no package
// registry serves. It holds only the types that Dal/Common names and hands the work on to SQLite.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();
    }

    public class SqlCeConnection : SqliteConnection
    {
    }

    public class SqlCeCommand : SqliteCommand
    {
    }

    public class SqlCeParameter : SqliteParameter
    {
    }

    public class SqlCeDataAdapter : DbDataAdapter
    {
    }

    public class SqlCeCommandBuilder : DbCommandBuilder
    {
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal;
        }

        protected override string GetParameterName(string parameterName)
        {
            return "@" + parameterName;
        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            return GetParameterName(parameterOrdinal);
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
        }
    }
}
