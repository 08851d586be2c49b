// Stand-in for System.Data.SqlClient: SQL Server can't run on these machines, so the PME database
// is an SQLite file (see pme-schema.sql) and its connection string is an SQLite one.

using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
    }

    public class SqlDataAdapter : DbDataAdapter
    {
    }
}
