// Stand-in for the GSF.Data namespace: opens a database through the given ADO.NET connection and
// adapter types. Every {0}, {1}... in an SQL text becomes a named parameter (@p0, @p1...).

using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace GSF.Data
{
    /// <summary>
    /// Only SQLServer is declared in this stub; GSF's DatabaseType also names Access, MySQL,
    /// Oracle, SQLite, PostgreSQL and Other.
    /// </summary>
    public enum DatabaseType
    {
        SQLServer
    }

    public class AdoDataConnection : IDisposable
    {
        #region [ Members ]

        // Fields
        private readonly DbConnection m_connection;
        private readonly Type m_adapterType;

        #endregion

        #region [ Constructors ]

        public AdoDataConnection(string connectionString, Type connectionType, Type adapterType)
        {
            m_connection = (DbConnection)Activator.CreateInstance(connectionType);
            m_connection.ConnectionString = connectionString;
            m_connection.Open();
            m_adapterType = adapterType;
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Timeout, in seconds, of each command.
        /// </summary>
        public int DefaultTimeout { get; set; } = 30;

        #endregion

        #region [ Methods ]

        public T ExecuteScalar<T>(string sqlFormat, params object[] parameters)
        {
            using (DbCommand command = CreateCommand(sqlFormat, parameters))
                return DataRowExtensions.ConvertTo<T>(command.ExecuteScalar());
        }

        public DataTable RetrieveData(string sqlFormat, params object[] parameters)
        {
            using (DbCommand command = CreateCommand(sqlFormat, parameters))
            using (DbDataAdapter adapter = (DbDataAdapter)Activator.CreateInstance(m_adapterType))
            {
                DataTable table = new DataTable();
                adapter.SelectCommand = command;
                adapter.Fill(table);
                return table;
            }
        }

        private DbCommand CreateCommand(string sqlFormat, object[] parameters)
        {
            DbCommand command = m_connection.CreateCommand();
            command.CommandTimeout = DefaultTimeout;
            command.CommandText = string.Format(sqlFormat, Enumerable.Range(0, parameters.Length).Select(index => (object)$"@p{index}").ToArray());

            for (int index = 0; index < parameters.Length; index++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = $"@p{index}";
                parameter.Value = parameters[index] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }

        #endregion
    }

    public static class DataRowExtensions
    {
        public static T ConvertField<T>(this DataRow row, string field)
        {
            return ConvertTo<T>(row[field]);
        }

        /// <summary>
        /// No value or DBNull gives default(T).
        /// </summary>
        internal static T ConvertTo<T>(object value)
        {
            return value is null || value is DBNull ? default(T) : (T)ConvertTo(value, typeof(T));
        }

        /// <summary>
        /// Converts a database value to the given type, or its underlying type where it is nullable;
        /// DBNull gives null.
        /// </summary>
        internal static object ConvertTo(object value, Type type)
        {
            if (value is DBNull)
                return null;

            Type targetType = Nullable.GetUnderlyingType(type) ?? type;

            if (targetType.IsInstanceOfType(value))
                return value;

            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
    }
}
