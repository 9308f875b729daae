// Stand-in for the third-party ewsqlx2 SQL query component (ewSQLQuery).
// It hands the work on to ADO.NET: the connection comes from DbProviderFactories,
// a query's rows are read into memory on Open(), and the caller walks them with
// First()/Next()/Eof. BLOB cells are written to temporary files whose path is returned.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace ewsqlx2
{
    public class ewSQLQuery
    {
        private readonly string providerName;
        private readonly string connectionString;
        private DbConnection connection;
        private List<object[]> rows = new List<object[]>();
        private string[] names = new string[0];
        private int position;

        public ewSQLQuery(string providerName, string connectionString)
        {
            this.providerName = providerName;
            this.connectionString = connectionString;
        }

        public string SQL { get; set; }

        public void Open()
        {
            Close();
            if (connection == null)
            {
                connection = DbProviderFactories.GetFactory(providerName).CreateConnection();
                connection.ConnectionString = connectionString;
            }
            if (connection.State != ConnectionState.Open)
                connection.Open();

            var newRows = new List<object[]>();
            string[] newNames;
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = SQL;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    newNames = new string[reader.FieldCount];
                    for (int i = 0; i < newNames.Length; i++)
                        newNames[i] = reader.GetName(i);
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        newRows.Add(values);
                    }
                }
            }
            rows = newRows;
            names = newNames;
            position = 0;
        }

        public void First() { position = 0; }

        public void Next() { if (position < rows.Count) position++; }

        public bool Eof { get { return position >= rows.Count; } }

        public int FieldCount { get { return names.Length; } }

        public string GetName(int i) { return names[i]; }

        public object GetValue(int i)
        {
            if (Eof)
                throw new InvalidOperationException("No current row.");
            object value = rows[position][i];
            byte[] bytes = value as byte[];
            if (bytes == null)
                return value;
            string path = Path.Combine(Path.GetTempPath(),
                "ewsqlx2_" + Guid.NewGuid().ToString("N") + "." + ExtensionOf(bytes));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Close()
        {
            // Drops the rows; the connection stays open for the next query.
            rows = new List<object[]>();
            names = new string[0];
            position = 0;
        }

        private static string ExtensionOf(byte[] b)
        {
            if (StartsWith(b, 0x89, 0x50, 0x4E, 0x47)) return "png";
            if (StartsWith(b, 0xFF, 0xD8, 0xFF)) return "jpg";
            if (StartsWith(b, (byte)'G', (byte)'I', (byte)'F', (byte)'8')) return "gif";
            if (StartsWith(b, (byte)'B', (byte)'M')) return "bmp";
            return "bin";
        }

        private static bool StartsWith(byte[] b, params byte[] prefix)
        {
            if (b.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
                if (b[i] != prefix[i]) return false;
            return true;
        }
    }
}
