// Stand-in for the database entry point of the host's PrilaRio.DNAFusion library, backed by
// SQLite through Mono.Data.Sqlite instead of the host's SQL Server database. The file is named by
// the environment variable DNAFUSION_DB (default dnafusion.db in the working folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;
using PrilaRio.Data;

namespace PrilaRio.DNAFusion
{
    public static class Dna
    {
        private static readonly object SchemaLock = new object();
        private static readonly HashSet<string> SchemaApplied = new HashSet<string>();

        static Dna()
        {
            SqliteFunction.RegisterFunction(typeof(GetDateFunction));
        }

        /// <summary>
        /// Opens a new context on its own connection; dispose it to close the connection.
        /// </summary>
        public static dnaModel DNAFusionDB()
        {
            return new dnaModel(Open());
        }

        /// <summary>
        /// Opens the database file, waiting up to 10 s on another connection's lock, and creates
        /// any missing table the first time this process opens that file.
        /// </summary>
        internal static SqliteConnection Open()
        {
            string file = Environment.GetEnvironmentVariable("DNAFUSION_DB");
            string path = Path.GetFullPath(string.IsNullOrEmpty(file) ? "dnafusion.db" : file);
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            SqliteConnection connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                Execute(connection, "PRAGMA busy_timeout = 10000;");
                lock (SchemaLock)
                {
                    if (!SchemaApplied.Contains(path))
                    {
                        Execute(connection, ReadSchema());
                        SchemaApplied.Add(path);
                    }
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string ReadSchema()
        {
            using (Stream stream = typeof(Dna).Assembly.GetManifestResourceStream("PrilaRio.schema.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// SQL Server's GETDATE() for the given SQL: the current local time as 'yyyy-MM-dd HH:mm:ss'.
    /// </summary>
    [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    internal class GetDateFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
