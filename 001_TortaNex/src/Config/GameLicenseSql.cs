/*
 * Keeps game licences in a local SQLite file beside the JSON config, one row per DevKey. The
 * constructor creates the folder and the table before any other call can run. After that, every
 * method opens its own connection and disposes it when it finishes, so no connection is held
 * between calls.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace TortaNex.Config
{
    /// <summary>
    /// The licence store: a SQLite database in the Sim Settings folder, its table created when
    /// missing.
    /// </summary>
    public class GameLicenseSql
    {
        /// <summary>
        /// Built from the folder of FileHelper.JsonConfigPath, so the database lives next to that
        /// file.
        /// </summary>
        private readonly string _connectionString = "Data Source=" + Path.Combine(Path.GetDirectoryName(FileHelper.JsonConfigPath), "gameLicenses.db") + ";Version=3;";

        public GameLicenseSql()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileHelper.JsonConfigPath));
            // Runs on every construction; IF NOT EXISTS leaves an existing table and its rows in
            // place.
            Execute("CREATE TABLE IF NOT EXISTS Licenses (DevKey TEXT PRIMARY KEY, GameID INTEGER NOT NULL)");
        }

        public void InsertLicense(License license, string devKey)
        {
            // Only the GameID of the passed licence is used; the stored key is devKey.
            InsertLicensePack(new List<License> { new License { DevKey = devKey, GameID = license.GameID } });
        }

        public void InsertLicensePack(List<License> licenses)
        {
            using var db = Open();
            // One transaction covers the whole pack. If an insert throws, the transaction is
            // disposed without Commit and none of the rows are kept.
            using var transaction = db.BeginTransaction();
            foreach (var license in licenses)
            {
                // INSERT OR REPLACE makes a duplicate DevKey overwrite the earlier row, so the
                // last entry for a key wins, even within one pack.
                using var command = new SQLiteCommand("INSERT OR REPLACE INTO Licenses (DevKey, GameID) VALUES (@devKey, @gameId)", db, transaction);
                command.Parameters.AddWithValue("@devKey", license.DevKey);
                command.Parameters.AddWithValue("@gameId", license.GameID);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Returns an empty License when the store holds none for the key.
        /// </summary>
        public License PullLicense(string key)
        {
            using var db = Open();
            using var command = new SQLiteCommand("SELECT DevKey, GameID FROM Licenses WHERE DevKey = @devKey", db);
            command.Parameters.AddWithValue("@devKey", key);
            using var reader = command.ExecuteReader();
            // DevKey is the primary key, so at most one row can match.
            return reader.Read() ? new License { DevKey = reader.GetString(0), GameID = reader.GetInt32(1) } : new License();
        }

        private void Execute(string sql)
        {
            using var db = Open();
            using var command = new SQLiteCommand(sql, db);
            command.ExecuteNonQuery();
        }

        private SQLiteConnection Open()
        {
            var db = new SQLiteConnection(_connectionString);
            db.Open();
            return db;
        }
    }
}
