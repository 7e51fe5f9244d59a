/*
 * Runs SQL queries against a SQLite file and hands back live data readers. Each ReadExe call opens
 * a fresh connection into the one shared field and leaves it open so the reader stays usable. The
 * caller reads the rows and then calls CloseDB before the next query, because the next open
 * replaces the field.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace TortaNex.Config
{
    public class SystoolSql
    {
        private SQLiteConnection _db;
        /// <summary>
        /// Default path, kept whenever the constructor is given a path that does not exist on disk.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BriteTix Golf", "Sim Settings", "saveDB.db");

        public SystoolSql(string path)
        {
            if (File.Exists(path))
            {
                _dbPath = path;
            }
        }

        private bool OpenDB()
        {
            try
            {
                _db = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;");
                _db.Open();
                return true;
            }
            catch (Exception)
            {
                // Connection or open failures surface only as false; the exception itself is
                // dropped.
                return false;
            }
        }

        public void CloseDB()
        {
            try
            {
                // Errors while closing are ignored, including a connection that was never opened.
                _db.Close();
            }
            catch (Exception)
            {
            }
        }

        public SQLiteDataReader ReadExe(string q)
        {
            return ReadExe(q, new SQLiteParameter[0]);
        }

        public SQLiteDataReader ReadExe(string q, params SQLiteParameter[] parameters)
        {
            SQLiteDataReader reader;
            if (OpenDB())
            {
                try
                {
                    SQLiteCommand command = new SQLiteCommand(q, _db);
                    command.Parameters.AddRange(parameters);
                    // The reader needs its connection open, so nothing is closed here; closing is
                    // left to the caller through CloseDB.
                    reader = command.ExecuteReader();
                }
                catch (SQLiteException)
                {
                    // On a query failure the connection is closed and null is returned, so every
                    // caller must check the reader for null.
                    CloseDB();
                    reader = null;
                }
                catch (InvalidOperationException)
                {
                    CloseDB();
                    reader = null;
                }
            }
            else
            {
                return null;
            }
            return reader;
        }
    }
}
