// Stand-in for the Navisworks document database (Autodesk.Navisworks.Api.Data): an SQLite database kept
// with each document, reached through transactions, commands and a data adapter. The SQL is handed on to
// Microsoft.Data.Sqlite (an in-memory database per document).
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace Autodesk.Navisworks.Api.Data
{
    public enum DatabaseChangedAction { Dummy, Edited, Reset }

    public class DatabaseChangedEventArgs : EventArgs
    {
        internal DatabaseChangedEventArgs(DatabaseChangedAction action) { Action = action; }
        public DatabaseChangedAction Action { get; }
    }

    /// <summary>The document's database; its open connection is Value.</summary>
    public class DocumentDatabase
    {
        static DocumentDatabase() => SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());

        internal DocumentDatabase()
        {
            var sqlite = new SqliteConnection("Data Source=:memory:");
            sqlite.Open();
            Value = new NavisworksConnection(sqlite);
        }

        public NavisworksConnection Value { get; }
        public event EventHandler<DatabaseChangedEventArgs> Changed;

        public NavisworksTransaction BeginTransaction(DatabaseChangedAction action) =>
            new NavisworksTransaction(this, Value.Sqlite.BeginTransaction(), action);

        internal void RaiseChanged(DatabaseChangedAction action) => Changed?.Invoke(this, new DatabaseChangedEventArgs(action));
    }

    public class NavisworksConnection
    {
        internal NavisworksConnection(SqliteConnection sqlite) { Sqlite = sqlite; }
        internal SqliteConnection Sqlite { get; }
        internal SqliteTransaction Transaction { get; set; }
        public NavisworksCommand CreateCommand() => new NavisworksCommand(this);
    }

    /// <summary>A write to the database: committed, or rolled back when disposed first.</summary>
    public class NavisworksTransaction : IDisposable
    {
        private readonly DocumentDatabase _database;
        private readonly SqliteTransaction _transaction;
        private readonly DatabaseChangedAction _action;
        private bool _done;

        internal NavisworksTransaction(DocumentDatabase database, SqliteTransaction transaction, DatabaseChangedAction action)
        {
            _database = database; _transaction = transaction; _action = action;
            database.Value.Transaction = transaction;
        }

        public NavisworksConnection Connection => _database.Value;

        public void Commit()
        {
            _transaction.Commit();
            Finish();
            _database.RaiseChanged(_action);
        }

        public void Rollback() { _transaction.Rollback(); Finish(); }

        private void Finish() { _done = true; _database.Value.Transaction = null; }

        public void Dispose()
        {
            if (!_done) Rollback();
            _transaction.Dispose();
        }
    }

    public class NavisworksParameterCollection
    {
        private readonly SqliteCommand _command;
        internal NavisworksParameterCollection(SqliteCommand command) { _command = command; }
        public void AddWithValue(string name, object value) => _command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        public void Clear() => _command.Parameters.Clear();
        public System.Data.Common.DbParameter this[string name] => _command.Parameters[name];
    }

    public class NavisworksCommand : IDisposable
    {
        private readonly NavisworksConnection _connection;
        private readonly SqliteCommand _command;

        internal NavisworksCommand(NavisworksConnection connection)
        {
            _connection = connection;
            _command = connection.Sqlite.CreateCommand();
            Parameters = new NavisworksParameterCollection(_command);
        }

        public string CommandText { get => _command.CommandText; set => _command.CommandText = value; }
        public NavisworksParameterCollection Parameters { get; }

        private SqliteCommand Ready() { _command.Transaction = _connection.Transaction; return _command; }
        public int ExecuteNonQuery() => Ready().ExecuteNonQuery();
        public object ExecuteScalar() => Ready().ExecuteScalar();
        public IDataReader ExecuteReader() => Ready().ExecuteReader();
        public void Dispose() => _command.Dispose();
    }

    /// <summary>Fills a table with the rows of a query.</summary>
    public class NavisworksDataAdapter
    {
        private readonly string _sql;
        private readonly NavisworksConnection _connection;
        public NavisworksDataAdapter(string sql, NavisworksConnection connection) { _sql = sql; _connection = connection; }

        public int Fill(DataTable table)
        {
            using (NavisworksCommand command = _connection.CreateCommand())
            {
                command.CommandText = _sql;
                using (IDataReader reader = command.ExecuteReader())
                {
                    int before = table.Rows.Count;
                    table.Load(reader);
                    return table.Rows.Count - before;
                }
            }
        }
    }
}
