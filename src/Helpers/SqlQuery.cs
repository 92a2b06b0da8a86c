/*
 * Holds one SQL text and runs it through either ExecuteReader or ExecuteScalar. Both go through
 * execute, which opens a fresh MySQL connection for that single call and closes it when the call
 * returns. ExecuteReader copies every row into a DataTable, so its result is still usable after
 * the connection has closed.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace AutoSync.Helpers
{
    /// <summary>
    /// One SQL statement run on its own connection, the local database's unless ConnectionString
    /// is set. Errors are logged to SqlErrorLogger when LogError is on, then thrown.
    /// </summary>
    public class SqlQuery
    {
        private string _connectionString;

        public string CommandText { get; private set; }
        public bool LogError { get; set; }

        public string ConnectionString
        {
            // The fallback is worked out on every read while nothing has been set. Setting null
            // brings back the default connection string.
            get { return _connectionString ?? WelrinexDbHelper.GenerateConnectionString(); }
            set { _connectionString = value; }
        }

        public SqlQuery(string commandText)
        {
            CommandText = commandText;
            // Logging is on by default. Set LogError to false for queries whose failures the
            // caller expects and handles.
            LogError = true;
        }

        public DataTable ExecuteReader()
        {
            return execute(command =>
            {
                var table = new DataTable();
                new MySqlDataAdapter(command).Fill(table);
                return table;
            });
        }

        public object ExecuteScalar()
        {
            return execute(command => command.ExecuteScalar());
        }

        private T execute<T>(Func<MySqlCommand, T> run)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    return run(new MySqlCommand(CommandText, connection));
                }
            }
            catch (Exception ex)
            {
                if (LogError)
                {
                    SqlErrorLogger.Instance.Write(ex.Message + Environment.NewLine + CommandText);
                }
                // A bare throw keeps the original stack trace, so the caller still gets the MySQL
                // exception after it has been logged.
                throw;
            }
        }
    }
}
