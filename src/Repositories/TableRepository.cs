/*
 * Runs bulk DELETE and INSERT statements against MySQL inside
 * MySqlTransactionScope.ExecuteTransaction, splitting rows into batches of BulkRowRate. The plain
 * methods build literal SQL text, with values turned into literals by _sanitizeValue. The Prepared
 * methods build a parameterized command once, through _prepareDeleteCommand or
 * _prepareInsertCommand, and refill its parameters for each batch. Every command is stored in
 * MySqlTransactionScope.CurrentDbCommand just before it executes. Each method returns the summed
 * affected-row count, and the insert methods skip any column named "id".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoSync.Exceptions;
using AutoSync.Helpers;
using MySql.Data.MySqlClient;
using MySql.Data.Types;

namespace AutoSync.Repositories
{
    public static class TableRepository
    {
        private const int COMMAND_TIMEOUT_IN_SECONDS = 60; // 1 min
        /// <summary>
        /// Rows per statement. It is public and mutable, so a change affects all later calls that
        /// don't pass their own rate. It must be positive, since a zero rate makes the batch-count
        /// division or modulo throw.
        /// </summary>
        public static int BulkRowRate = 500;


        /**
         * Deletes rows in a table. Essentially an SQL: DELETE FROM `tableName` WHERE (columnConditions[0] AND columnConditions[1] ...)
         * Due to query size limitation of MYSQL, bulkDelete must be used. Use BulkRowRate to set the number of rows to delete per query.
         * Values with index greater than 0 for the array whereArgs[n] denote all the conditions between column values in columnConditions.
         */
        public static int DeleteTableEntries(string tableName, string[] andWhereColumns, object[][] whereArgs, params string[] constantAndWhereArgs)
        {
            return DeleteTableEntries(tableName, andWhereColumns, whereArgs, constantAndWhereArgs, BulkRowRate);
        }

        /**
         * Deletes rows in a table. Essentially an SQL: DELETE FROM `tableName` WHERE (columnConditions[0] AND columnConditions[1] ...)
         * Due to query size limitation of MYSQL, bulkDelete must be used. Use BulkRowRate to set the number of rows to delete per query.
         * Values with index greater than 0 for the array whereArgs[n] denote all the conditions between column values in columnConditions.
         */
        public static int DeleteTableEntries(string tableName, string[] andWhereColumns, object[][] whereArgs, string[] constantAndWhereArgs, int bulkRowRate)
        {
            // The lambda gets its connection from ExecuteTransaction, and its return value, the
            // running total, is what this method returns.
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                int totalRowsAffected = 0;

                // Example: 1,201 conditions at rate 500 give Ceiling(2.402) = 3 runs of 500, 500
                // and 201. The decimal cast prevents integer division from truncating to 2. An
                // empty whereArgs gives 0 runs and returns 0.
                int runs = (int) Math.Ceiling(((decimal) whereArgs.Length) / bulkRowRate); // Round runs
                for (var i = 0; i < runs; i++)
                {
                    var whereArgsArray = whereArgs
                        .Skip(i * bulkRowRate)
                        .Take(bulkRowRate)
                        .Select(row =>
                        {
                            // index is reset for each row and advanced for each value, so the nth
                            // value in a row pairs with andWhereColumns[n]. A row longer than
                            // andWhereColumns throws IndexOutOfRangeException.
                            var index = 0;
                            // A null or DBNull value becomes IS NULL, anything else uses =. For
                            // example, row {5, null} with columns {a, b} yields "`a`=5 AND `b` IS
                            // NULL".
                            return string.Join(" AND ",
                                row.Select(value => "`" + andWhereColumns[index++] + "`" + (value == null || value == DBNull.Value ? " IS " : "=") +
                                                    _sanitizeValue(value)).ToArray());
                        })
                        .ToArray();

                    // Row groups are joined with OR, which AND outranks, so each row's conditions
                    // stay together. constantAndWhereArgs are raw SQL ANDed onto every batch, and
                    // an empty list becomes "true" so the clause stays valid. Example: DELETE FROM
                    // `t` WHERE (`a`=5 OR `a`=6) AND (true).
                    var query = string.Format("DELETE FROM `{0}` WHERE ({1}) AND ({2})", //Set query
                        tableName,
                        string.Join(" OR ", whereArgsArray),
                        constantAndWhereArgs.Length == 0 ? "true" : string.Join(" AND ", constantAndWhereArgs));

                    MySqlCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.CommandTimeout = COMMAND_TIMEOUT_IN_SECONDS;

                    // The logged connection string has its password removed by
                    // _connectionStringForLog.
                    if (UserSettings.Instance.LogPatcherQueries)
                    {
                        QueryLogger.Instance.Write("Connection: " + _connectionStringForLog(connection) + Environment.NewLine + "Query: " + command.CommandText);
                    }

                        // CurrentDbCommand is overwritten by each batch, so it holds the command
                        // currently executing.
                        MySqlTransactionScope.CurrentDbCommand = command;
                    totalRowsAffected += command.ExecuteNonQuery();
                }

                return totalRowsAffected;
            });
        }

        /**
         * Bulk inserts a data table into a MySQL Database.
         * Due to query size limitation of MYSQL, bulkDelete must be used. Use BulkRowRate to set the number of rows to insert per query.
         */
        public static int InsertDataTable(DataTable dataTable)
        {
            return InsertDataTable(dataTable, BulkRowRate);
        }

        public static int InsertDataTable(DataTable dataTable, int bulkRowRate)
        {
            // An empty table returns 0 without calling ExecuteTransaction at all.
            if (dataTable.Rows.Count == 0)
            {
                return 0;
            }

            // string.Equals is ordinal, so only a column named exactly "id" is left out. The other
            // columns keep their DataTable order, and both the column list and each VALUES tuple
            // use that order.
            string[] columnNames = dataTable.Columns.Cast<DataColumn>().Where(column => !column.ColumnName.Equals("id")).Select(column => column.ColumnName).ToArray();
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                int totalRowsAffected = 0;

                // Rounds up the same way as the delete batching, so the last run may hold fewer
                // rows.
                int runs = (int)Math.Ceiling(((decimal)dataTable.Rows.Count) / bulkRowRate); // Round runs

                for (var i = 0; i < runs; i++)
                {
                    // Each row becomes a parenthesized list of literals in columnNames order, for
                    // example ('abc', 5, NULL).
                    var rowStatements = dataTable.AsEnumerable()
                        .Skip(i * bulkRowRate)
                        .Take(bulkRowRate)
                        .Select(row => string.Join(", ",
                                            columnNames
                                                .Select(column => row[column])
                                                .Select(value => _sanitizeValue(value).ToString()).ToArray()
                                        )
                        )
                        .Select(rowStatement => "(" + rowStatement + ")" )
                        .ToArray();

                    var rowInsertStatement = string.Join(", ", rowStatements);
                    // The target table is DataTable.TableName, placed between backticks exactly as
                    // given.
                    var query = string.Format("INSERT INTO `{0}` ({1}) VALUES {2}", //Set query
                        dataTable.TableName,
                        string.Join(", ", columnNames.Select(column => "`"+ column + "`").ToArray()), rowInsertStatement);

                    MySqlCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.CommandTimeout = COMMAND_TIMEOUT_IN_SECONDS;

                    if (UserSettings.Instance.LogPatcherQueries)
                    {
                        QueryLogger.Instance.Write("Connection: " + _connectionStringForLog(connection) + Environment.NewLine + "Query: " + command.CommandText);
                    }

                    MySqlTransactionScope.CurrentDbCommand = command;
                    totalRowsAffected += command.ExecuteNonQuery();
                }

                return totalRowsAffected;
            });
        }


        private static string _connectionStringForLog(MySqlConnection connection)
        {
            // Parses the live connection string and removes its password key before the text is
            // written to the query log.
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            builder.Remove("password");
            return builder.ConnectionString;
        }


        /// <summary>
        /// Turns a value into SQL literal text for the plain methods. Dates are first converted to
        /// 'yyyy-MM-dd HH:mm:ss' text. An invalid MySqlDateTime or DateTime.MinValue becomes the
        /// zero date instead. Null and DBNull become bare NULL, and strings are escaped and quoted.
        /// Numbers and other types pass through, and the callers render them with ToString.
        /// </summary>
        private static object _sanitizeValue(object value)
        {
            if (value is MySqlDateTime dateTimeValue)
            {
                value = dateTimeValue.IsValidDateTime
                    ? dateTimeValue.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss")
                    : "0000-00-00 00:00:00";
            }

            if (value is DateTime dateTime)
            {
                value = dateTime != DateTime.MinValue
                    ? dateTime.ToString("yyyy-MM-dd HH:mm:ss")
                    : "0000-00-00 00:00:00";
            }

            // This runs after the date conversions, so converted dates reach the string branch and
            // get quoted.
            if (value == null || value == DBNull.Value)
            {
                value = "NULL";
            }
            else if (value is string)
            {
                // MySqlHelper.EscapeString escapes embedded quotes and backslashes before the
                // value is wrapped in single quotes.
                value = "'" + MySqlHelper.EscapeString(value.ToString()) + "'";
            }

            return value;
        }


        /// Prepared statements

        /**
         * Deletes rows in a table. Essentially an SQL: DELETE FROM `tableName` WHERE (columnConditions[0] AND columnConditions[1] ...)
         * Due to query size limitation of MYSQL, bulkDelete must be used. Use BulkRowRate to set the number of rows to delete per query.
         * Values with index greater than 0 for the array whereArgs[n] denote all the conditions between column values in columnConditions.
         */
        public static int DeleteTableEntriesPrepared(string tableName, string[] andWhereColumns, object[][] whereArgs, params string[] constantAndWhereArgs)
        {
            // Always uses the static BulkRowRate; no overload takes a rate.
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                int totalRowsAffected = 0;

                int remainder = 0;
                // The remainder batch runs first, on rows 0 to remainder-1, with a command sized
                // to exactly that many rows. Full batches then start at index remainder. Example:
                // 1,201 rows at 500 give a remainder of 201 for rows 0-200. Then (1201-201)/500 =
                // 2 runs cover rows 201-700 and 701-1200.
                if ((remainder = whereArgs.Length % BulkRowRate) > 0)
                {
                    MySqlCommand lastCommand = _prepareDeleteCommand(connection, tableName: tableName, andWhereColumns: andWhereColumns, rows: remainder, constantAndWhereArgs: constantAndWhereArgs);

                    for (var k = 0; k < remainder; k++)
                    {
                        for (int l = 0; l < andWhereColumns.Length; l++)
                        {
                            // Parameter names join the column and the row slot, for example a_0,
                            // and match the @a_0 placeholders built by _prepareDeleteCommand.
                            lastCommand.Parameters.Add(new MySqlParameter(andWhereColumns[l] + "_" + k, _sanitizeValuePrepared(whereArgs[k][l])));
                        }
                    }
                    
                    MySqlTransactionScope.CurrentDbCommand = lastCommand;
                    totalRowsAffected += lastCommand.ExecuteNonQuery();
                }

                // With fewer rows than one full batch, only the remainder command was needed.
                // Empty whereArgs has remainder 0 and also returns 0 here.
                if (whereArgs.Length < BulkRowRate)
                {
                    return totalRowsAffected;
                }

                // The command is built and prepared once and reused for every full run.
                MySqlCommand currentCommand = _prepareDeleteCommand(connection, tableName: tableName, andWhereColumns: andWhereColumns, rows: BulkRowRate, constantAndWhereArgs: constantAndWhereArgs);
                int runs = (whereArgs.Length-remainder) / BulkRowRate; // Round runs
                for (var i = 0; i < runs; i++)
                {
                    for (var j = 0; j < BulkRowRate; j++)
                    {
                        int l = 0;
                        // k maps slot j of run i to the source row, skipping the remainder rows
                        // already deleted. For example, run 1, slot 0, with remainder 201 and rate
                        // 500 is row 701.
                        int k = i * BulkRowRate + j + remainder;

                        for (; l < andWhereColumns.Length; l++)
                        {
                            // The first run adds the parameters, and later runs only overwrite
                            // their values by name, so the command always has exactly BulkRowRate
                            // rows of parameters.
                            if (i == 0)
                            {
                                currentCommand.Parameters.Add(new MySqlParameter(andWhereColumns[l] + "_" + j, _sanitizeValuePrepared(whereArgs[k][l])));
                            }
                            else
                            {
                                currentCommand.Parameters[andWhereColumns[l] + "_"+  j].Value = _sanitizeValuePrepared(whereArgs[k][l]);
                            }
                        }
                    }

                    MySqlTransactionScope.CurrentDbCommand = currentCommand;
                    totalRowsAffected += currentCommand.ExecuteNonQuery();
                }

                return totalRowsAffected;
            });
        }

        /**
         * Bulk inserts a data table into a MySQL Database.
         * Due to query size limitation of MYSQL, bulkDelete must be used. Use BulkRowRate to set the number of rows to insert per query.
         */
        public static int InsertDataTablePrepared(DataTable dataTable)
        {
            // An empty table returns 0 before any command is prepared.
            if (dataTable.Rows.Count == 0)
            {
                return 0;
            }

            string[] columnNames = dataTable.Columns.Cast<DataColumn>().Where(column => !column.ColumnName.Equals("id")).Select(column => column.ColumnName).ToArray();
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                int totalRowsAffected = 0;

                int remainder = 0;
                // Uses the same remainder-first batching as DeleteTableEntriesPrepared, over
                // DataTable rows.
                if ((remainder = dataTable.Rows.Count % BulkRowRate) > 0)
                {
                    MySqlCommand lastCommand = _prepareInsertCommand(connection, tableName: dataTable.TableName, columnNames: columnNames, rows: remainder);

                    for (int k = 0; k < remainder; k++)
                    {
                        for (int l = 0; l < columnNames.Length; l++)
                        {
                            // Rows[k] counts from the start of the table, so the remainder batch
                            // inserts the first remainder rows.
                            lastCommand.Parameters.Add(new MySqlParameter(columnNames[l] + "_" + k, _sanitizeValuePrepared(dataTable.Rows[k][columnNames[l]])));
                        }
                    }

                    MySqlTransactionScope.CurrentDbCommand = lastCommand;
                    totalRowsAffected += lastCommand.ExecuteNonQuery();
                }

                if (dataTable.Rows.Count < BulkRowRate)
                {
                    return totalRowsAffected;
                }
                
                // The full-batch command is prepared once with BulkRowRate rows of placeholders.
                MySqlCommand currentCommand = _prepareInsertCommand(connection, tableName: dataTable.TableName, columnNames: columnNames, rows: BulkRowRate);
                int runs = (dataTable.Rows.Count-remainder) / BulkRowRate; // Round runs
                for (var i = 0; i < runs; i++)
                {
                    for (var j = 0; j < BulkRowRate; j++)
                    {
                        int l = 0;
                        // k is offset by remainder, so full runs continue right after the rows the
                        // remainder batch inserted.
                        int k = i * BulkRowRate + j + remainder;

                        for (; l < columnNames.Length; l++)
                        {

                            // Parameters are added on the first run and only reassigned
                            // afterwards, so the prepared statement keeps the same shape.
                            if (i == 0)
                            {
                                currentCommand.Parameters.Add(new MySqlParameter(columnNames[l] + "_" + j, _sanitizeValuePrepared(dataTable.Rows[k][columnNames[l]])));
                            }
                            else
                            {
                                currentCommand.Parameters[columnNames[l] + "_"+  j].Value = _sanitizeValuePrepared(dataTable.Rows[k][columnNames[l]]);
                            }
                        }
                    }

                    MySqlTransactionScope.CurrentDbCommand = currentCommand;
                    totalRowsAffected += currentCommand.ExecuteNonQuery();
                }

                return totalRowsAffected;
            });
        }


        /// <summary>
        /// Only MySqlDateTime is converted: to 'yyyy-MM-dd HH:mm:ss' text, or to the zero date when
        /// it is invalid. Everything else, including null, DBNull and DateTime, goes to the
        /// parameter unchanged for the driver to bind.
        /// </summary>
        private static object _sanitizeValuePrepared(object value)
        {
            if (value is MySqlDateTime dateTimeValue)
            {
                value = dateTimeValue.IsValidDateTime
                    ? dateTimeValue.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss")
                    : "0000-00-00 00:00:00";
            }

            return value;
        }


        private static MySqlCommand _prepareDeleteCommand(MySqlConnection connection, string tableName, string[] andWhereColumns, int rows, params string[] constantAndWhereArgs)
        {
            List<string> whereArgsArray = new List<string>();
            for (var i = 0; i < rows; i++)
            {
                // ToArray runs the column lambda inside this iteration, so each group uses the
                // current value of the captured loop variable i.
                whereArgsArray.Add(string.Join(" AND ",
                        andWhereColumns.Select(column => "`" + column + "`=@" + column + "_" + i).ToArray()
                    )
                );
            }

            // constantAndWhereArgs are inserted as raw SQL, and an empty array becomes "true".
            var query = string.Format("DELETE FROM `{0}` WHERE ({1}) AND ({2})", //Set query
                tableName,
                string.Join(" OR ", whereArgsArray.Select(whereStatement => "(" + whereStatement + ")" ).ToArray()),
                constantAndWhereArgs.Length == 0 ? "true" : string.Join(" AND ", constantAndWhereArgs));

            MySqlCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.CommandTimeout = COMMAND_TIMEOUT_IN_SECONDS;
            command.Prepare();

            return command;
        }

        private static MySqlCommand _prepareInsertCommand(MySqlConnection connection, string tableName, string[] columnNames, int rows)
        {
            List<string> rowParameters = new List<string>();
            for (var i = 0; i < rows; i++)
            {
                // ToArray evaluates the lambda at once, so each tuple gets the current i.
                rowParameters.Add(string.Join(", ",
                        columnNames.Select(columnName => "@" + columnName + "_" + i).ToArray()
                    )
                );
            }

            var query = string.Format("INSERT INTO `{0}` ({1}) VALUES {2}", //Set query
                tableName,
                string.Join(", ", columnNames.Select(name => "`" + name + "`").ToArray()),
                string.Join(", ", rowParameters.Select(parameterSet => "(" + parameterSet + ")").ToArray())
            );

            MySqlCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.CommandTimeout = COMMAND_TIMEOUT_IN_SECONDS;
            command.Prepare();
            
            return command;
        }

    }
}
