// Part of the SQL Server stand-in (see Program.cs).
// The databases: one SQLite file per database in the data folder, and the backup files.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    sealed class Store
    {
        const string Extension = ".sqlite";
        static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");
        readonly string dir;
        readonly object gate = new object();
        public readonly string Version;

        public Store(string dir, string version)
        {
            this.dir = dir;
            Version = version;
            Directory.CreateDirectory(dir);
            if (Find("master") == null) Create("master");
            using (var c = Open("master"))
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS _standin_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, text TEXT);" +
                "CREATE TABLE IF NOT EXISTS _standin_settings (name TEXT PRIMARY KEY COLLATE NOCASE, value TEXT)", c))
                cmd.ExecuteNonQuery();
        }

        string PathOf(string db) => Path.Combine(dir, db + Extension);

        /// <summary>The database's name as stored, found without regard to case; null if there is none.</summary>
        public string Find(string name)
        {
            return Names().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>All databases, master first.</summary>
        public List<string> Names()
        {
            var names = Directory.GetFiles(dir, "*" + Extension).Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n.Equals("master", StringComparison.OrdinalIgnoreCase) ? "" : n, StringComparer.OrdinalIgnoreCase).ToList();
            return names;
        }

        public SQLiteConnection Open(string db)
        {
            var c = new SQLiteConnection("Data Source=" + PathOf(db) + ";Pooling=False;BusyTimeout=30000");
            c.Open();
            return c;
        }

        public void Create(string name)
        {
            lock (gate)
            {
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("\\") || name.StartsWith("."))
                    throw new SqlError(102, "Incorrect syntax near '" + name + "'.");
                if (Find(name) != null) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                File.WriteAllBytes(PathOf(name), new byte[0]);
            }
        }

        /// <summary>
        /// Nothing here checks that the database exists: File.Delete ignores a missing file, so
        /// dropping an unknown name succeeds silently, whereas DROP DATABASE in SQL Server fails on
        /// it.
        /// </summary>
        public void Drop(string db)
        {
            lock (gate)
            {
                File.Delete(PathOf(db));
                File.Delete(PathOf(db) + "-journal");
            }
        }

        /// <summary>A path as the client sent it, with Windows separators made local.</summary>
        public static string LocalPath(string path) => Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;

        /// <summary>Reads a backup of this stand-in: the name line and the SQLite bytes after it.
        /// Returns the name, or null when the file is missing or has another shape.</summary>
        static string ReadBackup(string path, out byte[] database)
        {
            database = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(LocalPath(path))) return null;
            var bytes = File.ReadAllBytes(LocalPath(path));
            int nl = Array.IndexOf(bytes, (byte)'\n', 0, Math.Min(bytes.Length, 257));
            if (nl <= 0) return null;
            string name = Encoding.ASCII.GetString(bytes, 0, nl).TrimEnd('\r');
            if (name.Length == 0 || name.Any(ch => ch < 0x20 || ch > 0x7E)) return null;
            int rest = bytes.Length - nl - 1;
            if (rest > 0 && (rest < SqliteHeader.Length || !SqliteHeader.SequenceEqual(bytes.Skip(nl + 1).Take(SqliteHeader.Length)))) return null;
            database = new byte[rest];
            Buffer.BlockCopy(bytes, nl + 1, database, 0, rest);
            return name;
        }

        public static string BackupName(string path)
        {
            byte[] unused;
            return ReadBackup(path, out unused);
        }

        public void Restore(string name, string path, bool replace)
        {
            var abort = new SqlError(3013, "RESTORE DATABASE is terminating abnormally.");
            if (!File.Exists(LocalPath(path ?? "")))
                throw new SqlError(3201, "Cannot open backup device '" + path + "'. Operating system error 2(The system cannot find the file specified.).", abort);
            byte[] database;
            if (ReadBackup(path, out database) == null)
                throw new SqlError(3241, "The media family on device '" + path + "' is incorrectly formed. SQL Server cannot process this media family.", abort);
            lock (gate)
            {
                string existing = Find(name);
                // This raises 3154 whenever the database exists and REPLACE is absent, without
                // comparing the name stored in the backup; SQL Server raises 3154 only when the
                // backup holds a different database.
                if (existing != null && !replace)
                    throw new SqlError(3154, "The backup set holds a backup of a database other than the existing '" + existing + "' database.", abort);
                string target = existing ?? name;
                if (existing == null) Create(name);
                File.Delete(PathOf(target) + "-journal");
                File.WriteAllBytes(PathOf(target), database);
            }
        }
    }
}
