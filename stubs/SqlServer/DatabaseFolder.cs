// Part of the SQL Server stand-in: the data folder, one SQLite file for each database.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class DatabaseFolder
    {
        readonly string _folder;

        public DatabaseFolder(string folder)
        {
            _folder = folder;
        }

        public string[] Names() => Directory.GetFiles(_folder, "*.db")
            .Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// The database's name as it is stored, found whatever its case, or null.
        /// </summary>
        public string Find(string name) => Names().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        public string PathOf(string name) => Path.Combine(_folder, name + ".db");

        public void Create(string name)
        {
            using var connection = new SqliteConnection($"Data Source={PathOf(name)};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = SqlSession.ModuleTables;
            command.ExecuteNonQuery();
        }
    }
}
