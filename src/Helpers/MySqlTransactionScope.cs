/*
 * Keeps one MySQL connection and transaction per thread in thread-static fields, so nested
 * ExecuteTransaction calls share a single transaction. The call that finds no open transaction
 * owns it: only that call commits, rolls back and disposes, while inner calls just run their
 * callback on the shared connection. When a MySqlException occurs, it is reported with the SQL of
 * CurrentDbCommand, with the parameter values written in.
 */
using System;
using System.Data.Common;
using System.Text;
using AutoSync.Exceptions;
using MySql.Data.MySqlClient;

namespace AutoSync.Helpers
{
    public static class MySqlTransactionScope
    {
        [ThreadStatic]
        public static MySqlConnection Connection;

        [ThreadStatic]
        public static MySqlTransaction Transaction;

        [ThreadStatic]
        public static MySqlCommand CurrentDbCommand;

        public static T ExecuteTransaction<T>(Func<MySqlConnection, T> callback)
        {
            // True only when this call created the transaction, which makes it the owner that must
            // end it.
            var isClosingTransaction = OpenTransaction();
            try
            {
                // Cleared so an error report cannot show a command left over from an earlier
                // callback.
                CurrentDbCommand = null;
                var result = callback(Connection);
                if (isClosingTransaction)
                {
                    Transaction.Commit();
                }
                return result;
            }
            catch (Exception ex)
            {
                var rollbackStatus = "Not Needed";
                if (isClosingTransaction)
                {
                    try
                    {
                        Transaction.Rollback();
                        rollbackStatus = "Successful";
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackStatus = "Error: " + rollbackException.Message;
                    }
                }

                // A MySqlException is wrapped with the expanded SQL whether or not this call owns
                // the transaction. Other exceptions get the rollback status only from the owner;
                // inner calls rethrow them unchanged.
                if (ex is MySqlException)
                {
                    throw ExtendedMySqlException.CreateException((MySqlException)ex,
                        GetParameterizedQuery(CurrentDbCommand));
                }
                if (isClosingTransaction)
                {
                    throw new Exception("Rollback: " + rollbackStatus + "\r\n", ex);
                }
                throw;
            }
            finally
            {
                CurrentDbCommand = null;
                if (isClosingTransaction)
                {
                    // Both fields go back to null, so the next call on this thread opens a fresh
                    // connection.
                    DisposeTransaction();
                }
            }
        }

        public static void ExecuteTransaction(Action<MySqlConnection> callback)
        {
            ExecuteTransaction<object>(connection =>
            {
                callback(connection);
                return null;
            });
        }

        private static void DisposeTransaction()
        {
            Transaction.Dispose();
            Transaction = null;
            Connection.Dispose();
            Connection = null;
        }

        /// <summary>
        /// Opens a connection from the local database settings and begins a transaction only when
        /// this thread has none. A caller that gets true must end it with CloseTransaction.
        /// </summary>
        public static bool OpenTransaction()
        {
            var openTransaction = Transaction == null;
            if (openTransaction)
            {
                Connection =
                    new MySqlConnection(WelrinexDbHelper.GenerateConnectionString());
                Connection.Open();
                Transaction = Connection.BeginTransaction();
            }

            return openTransaction;
        }

        /// <summary>
        /// Returns false and does nothing when this thread has no open transaction.
        /// </summary>
        public static bool CloseTransaction(bool doCommit)
        {
            var canClose = Transaction != null;
            if (canClose)
            {
                if (doCommit)
                {
                    Transaction.Commit();
                }
                else
                {
                    Transaction.Rollback();
                }

                DisposeTransaction();
            }

            return canClose;
        }

        private static string GetParameterizedQuery(MySqlCommand command)
        {
            if (command == null)
            {
                return "";
            }
            var parameterized = new StringBuilder(command.CommandText);
            // Going from last to first replaces @p10 before @p1 when the parameters were added in
            // increasing order, so the shorter name cannot overwrite the start of the longer one.
            // Strings get single quotes and nulls become NULL.
            for (var i = command.Parameters.Count - 1; i >= 0; i--)
            {
                var value = command.Parameters[i].Value;
                var paramValue = value == null ? "NULL" : value.ToString();
                if (command.Parameters[i].Value is string)
                {
                    paramValue = "'" + paramValue + "'";
                }

                parameterized.Replace("@" + command.Parameters[i].ParameterName, paramValue);
            }
            return parameterized.ToString();
        }
    }
}
