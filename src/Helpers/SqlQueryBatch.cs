using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace AutoSync.Helpers
{
    /// <summary>
    /// Statements, and nested batches in their place, run in order on one connection in one
    /// transaction, so user variables and table locks carry from one statement to the next.
    /// </summary>
    public class SqlQueryBatch
    {
        private readonly List<object> _items = new List<object>();
        private string _connectionString;

        public event SqlQueryBatchEventHandler ExecuteComplete;
        public event SqlQueryProgressReportEventHandler ProgressReported;

        public string ConnectionString
        {
            get { return _connectionString ?? WelrinexDbHelper.GenerateConnectionString(); }
            set { _connectionString = value; }
        }

        public void Add(SqlQuery query)
        {
            _items.Add(query);
        }

        public void Add(SqlQueryBatch batch)
        {
            _items.Add(batch);
        }

        private IEnumerable<SqlQuery> queries()
        {
            return _items.SelectMany(x => x is SqlQueryBatch ? ((SqlQueryBatch)x).queries() : new[] { (SqlQuery)x });
        }

        /// <summary>
        /// Commits when every statement succeeds and rolls back otherwise; ExecuteComplete is raised
        /// once, before this returns, with the outcome and, on failure, the exception as Result.
        /// </summary>
        public void ExecuteTransaction()
        {
            var queryList = queries().ToList();
            SqlQuery current = null;
            Exception error = null;
            using (var connection = new MySqlConnection(ConnectionString))
            {
                MySqlTransaction transaction = null;
                try
                {
                    connection.Open();
                    transaction = connection.BeginTransaction();
                    for (var i = 0; i < queryList.Count; i++)
                    {
                        current = queryList[i];
                        new MySqlCommand(current.CommandText, connection, transaction).ExecuteNonQuery();
                        if (ProgressReported != null) ProgressReported(this, new SqlQueryProgressReportEventArgs((i + 1) * 100 / queryList.Count, current.CommandText));
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    error = ex;
                    try { if (transaction != null) transaction.Rollback(); } catch { }
                    if (current == null || current.LogError)
                    {
                        SqlErrorLogger.Instance.Write(ex.Message + Environment.NewLine + (current != null ? current.CommandText : ""));
                    }
                }
            }
            if (ExecuteComplete != null) ExecuteComplete(this, new SqlQueryBatchEventArgs(error == null, error));
        }
    }
}
