// Stand-in for the GSF.Data.Model namespace: maps record classes to the rows of a table.

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GSF.Data;

namespace GSF.Data.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FieldNameAttribute : Attribute
    {
        public FieldNameAttribute(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NonRecordFieldAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FieldDataTypeAttribute : Attribute
    {
        /// <summary>
        /// This stub keeps neither argument and exposes no properties, so the attribute has no
        /// effect here; GSF's FieldDataTypeAttribute keeps the DbType and the database type as
        /// properties.
        /// </summary>
        public FieldDataTypeAttribute(DbType fieldDataType, DatabaseType databaseType)
        {
        }
    }

    public class RecordRestriction
    {
        public RecordRestriction(string filterExpression, params object[] parameters)
        {
            FilterExpression = filterExpression;
            Parameters = parameters;
        }

        internal string FilterExpression { get; }

        internal object[] Parameters { get; }

        /// <summary>
        /// Joins two filters by AND; the right one's placeholders are renumbered after the left one's.
        /// </summary>
        public static RecordRestriction operator &(RecordRestriction left, RecordRestriction right)
        {
            int shift = left.Parameters.Length;
            string rightFilter = Regex.Replace(right.FilterExpression, @"\{(\d+)\}", match => $"{{{int.Parse(match.Groups[1].Value) + shift}}}");
            return new RecordRestriction($"({left.FilterExpression}) AND ({rightFilter})", left.Parameters.Concat(right.Parameters).ToArray());
        }
    }

    public class TableOperations<T> where T : class, new()
    {
        #region [ Members ]

        // Fields
        private static readonly PropertyInfo[] s_properties = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetCustomAttribute<NonRecordFieldAttribute>() is null)
            .ToArray();

        private readonly AdoDataConnection m_connection;

        #endregion

        #region [ Constructors ]

        public TableOperations(AdoDataConnection connection)
        {
            m_connection = connection;
        }

        #endregion

        #region [ Methods ]

        public IEnumerable<T> QueryRecords(string orderByExpression, RecordRestriction restriction)
        {
            // A record class without TableNameAttribute throws a NullReferenceException here in
            // this stub, where GSF's TableOperations falls back to the class name as the table
            // name.
            string tableName = typeof(T).GetCustomAttribute<TableNameAttribute>().TableName;
            string fieldNames = string.Join(", ", s_properties.Select(GetFieldName));
            string orderBy = string.IsNullOrEmpty(orderByExpression) ? "" : $" ORDER BY {orderByExpression}";
            // A null restriction throws here in this stub, whereas GSF's QueryRecords takes a null
            // restriction to mean every record.
            DataTable table = m_connection.RetrieveData($"SELECT {fieldNames} FROM {tableName} WHERE {restriction.FilterExpression}{orderBy}", restriction.Parameters);

            foreach (DataRow row in table.Rows)
            {
                T record = new T();

                foreach (PropertyInfo property in s_properties)
                    property.SetValue(record, DataRowExtensions.ConvertTo(row[GetFieldName(property)], property.PropertyType));

                yield return record;
            }
        }

        public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object[] parameters)
        {
            return QueryRecords(null, new RecordRestriction(filterExpression, parameters));
        }

        private static string GetFieldName(PropertyInfo property)
        {
            return property.GetCustomAttribute<FieldNameAttribute>()?.FieldName ?? property.Name;
        }

        #endregion
    }
}
