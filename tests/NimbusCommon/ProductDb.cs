using System;
using System.Data.SQLite;
using System.IO;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// A base folder in the temp folder holding DBs\nimbusdb.db, made from the shipped schema.
    /// </summary>
    public sealed class ProductDb : IDisposable
    {
        public string BasePath { get; }

        public ProductDb()
        {
            BasePath = Path.Combine(Path.GetTempPath(), "nimbus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(BasePath, "DBs"));
            string dir = Path.GetDirectoryName(typeof(ProductDb).Assembly.Location);
            Exec(File.ReadAllText(Path.Combine(dir, "nimbusdb.sql")));
        }

        public object Exec(string sql, params object[] values)
        {
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(BasePath, "DBs", "nimbusdb.db")))
            using (var cmd = new SQLiteCommand(sql, con))
            {
                con.Open();
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            Directory.Delete(BasePath, true);
        }
    }
}
