// Stand-in for the context class of the host's PrilaRio.Data library (its Entity Framework model
// of the SQL Server database), backed by SQLite through Mono.Data.Sqlite. Each set is the rows of
// one table, read once per context on first use and queried with LINQ to objects; SaveChanges
// writes back the changed values of the rows this context handed out.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;

namespace PrilaRio.Data
{
    public class dnaModel : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly Dictionary<Type, object> _sets = new Dictionary<Type, object>();
        private readonly List<TrackedRow> _tracked = new List<TrackedRow>();

        internal dnaModel(SqliteConnection connection)
        {
            _connection = connection;
            Database = new Database(connection);
        }

        public Database Database { get; }

        public IQueryable<Veldadex_Groups> Veldadex_Groups => Set<Veldadex_Groups>("Veldadex.Groups");
        public IQueryable<Veldadex_DOP> Veldadex_DOP => Set<Veldadex_DOP>("Veldadex.DOP");
        public IQueryable<Veldadex_DopFloors> Veldadex_DopFloors => Set<Veldadex_DopFloors>("Veldadex.DopFloors");
        public IQueryable<Veldadex_GroupFloors> Veldadex_GroupFloors => Set<Veldadex_GroupFloors>("Veldadex.GroupFloors");
        public IQueryable<Veldadex_Turnstile> Veldadex_Turnstiles => Set<Veldadex_Turnstile>("Veldadex.Turnstile");
        public IQueryable<Veldadex_CardCallTypes> Veldadex_CardCallTypes => Set<Veldadex_CardCallTypes>("Veldadex.CardCallTypes");
        public IQueryable<DNASetting> DNASettings => Set<DNASetting>("DNASettings");
        public IQueryable<PersonnelGroupAccessLevel> PersonnelGroupAccessLevels => Set<PersonnelGroupAccessLevel>("PersonnelGroupAccessLevels");

        /// <summary>
        /// Updates, by rowid, the columns whose values changed since the rows were read; all in
        /// one transaction. Returns the number of rows updated.
        /// </summary>
        public int SaveChanges()
        {
            List<SqliteCommand> commands = new List<SqliteCommand>();
            List<TrackedRow> changed = new List<TrackedRow>();
            foreach (TrackedRow row in _tracked)
            {
                SqliteCommand command = new SqliteCommand(_connection);
                List<string> assignments = new List<string>();
                for (int i = 0; i < row.Columns.Count; i++)
                {
                    object value = Database.ToDbValue(row.Columns[i].Value.GetValue(row.Entity));
                    if (!Equals(value, row.Values[i]))
                    {
                        assignments.Add("[" + row.Columns[i].Key + "] = @p" + i);
                        command.Parameters.AddWithValue("@p" + i, value);
                    }
                }
                if (assignments.Count == 0)
                {
                    command.Dispose();
                    continue;
                }
                command.CommandText = "UPDATE [" + row.Table + "] SET " + string.Join(", ", assignments) + " WHERE rowid = @rowid";
                command.Parameters.AddWithValue("@rowid", row.RowId);
                commands.Add(command);
                changed.Add(row);
            }
            if (commands.Count == 0)
            {
                return 0;
            }
            int count = 0;
            using (SqliteTransaction transaction = _connection.BeginTransaction())
            {
                foreach (SqliteCommand command in commands)
                {
                    command.Transaction = transaction;
                    count += command.ExecuteNonQuery();
                    command.Dispose();
                }
                transaction.Commit();
            }
            foreach (TrackedRow row in changed)
            {
                row.Values = row.ReadValues();
            }
            return count;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private IQueryable<T> Set<T>(string table)
        {
            if (!_sets.TryGetValue(typeof(T), out object rows))
            {
                rows = Load<T>(table);
                _sets[typeof(T)] = rows;
            }
            return ((List<T>)rows).AsQueryable();
        }

        private List<T> Load<T>(string table)
        {
            List<T> rows = new List<T>();
            using (SqliteCommand command = new SqliteCommand("SELECT rowid, * FROM [" + table + "]", _connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                // Column 0 is the rowid; the table's own columns follow.
                List<KeyValuePair<int, PropertyInfo>> mapped = Database.MapColumns(typeof(T), reader, 1);
                List<KeyValuePair<string, PropertyInfo>> columns = mapped.Select(c => new KeyValuePair<string, PropertyInfo>(reader.GetName(c.Key), c.Value)).ToList();
                while (reader.Read())
                {
                    T entity = Database.ReadRow<T>(reader, mapped);
                    TrackedRow row = new TrackedRow { Table = table, RowId = reader.GetInt64(0), Entity = entity, Columns = columns };
                    row.Values = row.ReadValues();
                    _tracked.Add(row);
                    rows.Add(entity);
                }
            }
            return rows;
        }

        /// <summary>
        /// A row handed out by this context, with the values it had when read or last saved.
        /// </summary>
        private class TrackedRow
        {
            public string Table;
            public long RowId;
            public object Entity;
            public List<KeyValuePair<string, PropertyInfo>> Columns;
            public object[] Values;

            public object[] ReadValues()
            {
                return Columns.Select(c => Database.ToDbValue(c.Value.GetValue(Entity))).ToArray();
            }
        }
    }
}
