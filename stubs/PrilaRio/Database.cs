// Stand-in for the Database class of Entity Framework as the host's PrilaRio.Data library uses it
// (raw SQL against its SQL Server database), backed by SQLite through Mono.Data.Sqlite. The SQL
// runs as given, so T-SQL that SQLite does not understand fails with an exception.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Mono.Data.Sqlite;

namespace System.Data.Entity
{
    public class Database
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly SqliteConnection _connection;

        internal Database(SqliteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Runs the query and makes one T per row, filling the settable properties whose names
        /// match a column (any case). Other columns are ignored; properties without a column keep
        /// their default.
        /// </summary>
        public IEnumerable<T> SqlQuery<T>(string sql)
        {
            List<T> rows = new List<T>();
            using (SqliteCommand command = new SqliteCommand(sql, _connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                List<KeyValuePair<int, PropertyInfo>> columns = MapColumns(typeof(T), reader, 0);
                while (reader.Read())
                {
                    rows.Add(ReadRow<T>(reader, columns));
                }
            }
            return rows;
        }

        public int ExecuteSqlCommand(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, _connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Pairs each column from index first on with the settable property of the same name; the
        /// first column of a name wins.
        /// </summary>
        internal static List<KeyValuePair<int, PropertyInfo>> MapColumns(Type type, IDataRecord record, int first)
        {
            Dictionary<string, PropertyInfo> properties = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetSetMethod() != null && property.GetIndexParameters().Length == 0 && !properties.ContainsKey(property.Name))
                {
                    properties.Add(property.Name, property);
                }
            }
            List<KeyValuePair<int, PropertyInfo>> columns = new List<KeyValuePair<int, PropertyInfo>>();
            for (int i = first; i < record.FieldCount; i++)
            {
                if (properties.TryGetValue(record.GetName(i), out PropertyInfo property))
                {
                    columns.Add(new KeyValuePair<int, PropertyInfo>(i, property));
                    properties.Remove(property.Name);
                }
            }
            return columns;
        }

        internal static T ReadRow<T>(IDataRecord record, List<KeyValuePair<int, PropertyInfo>> columns)
        {
            T row = Activator.CreateInstance<T>();
            foreach (KeyValuePair<int, PropertyInfo> column in columns)
            {
                object value = ConvertValue(record.GetValue(column.Key), column.Value.PropertyType);
                if (value != null)
                {
                    column.Value.SetValue(row, value);
                }
            }
            return row;
        }

        /// <summary>
        /// Converts a value as SQLite returns it (long, double, string, DateTime or DBNull) to the
        /// given type or its nullable form. DBNull gives null.
        /// </summary>
        internal static object ConvertValue(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(DateTime))
            {
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            if (target == typeof(string))
            {
                return value is DateTime date ? date.ToString(DateFormat, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a property value to what is stored: dates as local-time text, null as DBNull.
        /// </summary>
        internal static object ToDbValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is DateTime date)
            {
                return date.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
            return value;
        }
    }
}
