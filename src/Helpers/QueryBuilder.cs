/*
 * Builds a MySQL SELECT statement as text from chained calls and runs it inside a transaction
 * scope, returning the first result table. Each setter stores its piece in a field and returns the
 * same builder. GenerateQuery then joins the projection, the table, a WHERE clause built from
 * keyed value rows plus raw extra conditions, GROUP BY and LIMIT, in that order.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace AutoSync.Helpers
{
    public class QueryBuilder
    {
        private string _tableName;
        private string _projection;
        private string[] _selectionKeys;
        /// <summary>
        /// Each inner array is one alternative set of values, matched to _selectionKeys by
        /// position.
        /// </summary>
        private object[][] _selectionArgs;
        private string[] _additionalAndConditions;
        private string[] _groupByKeys;

        /// <summary>
        /// Null means no LIMIT clause is added.
        /// </summary>
        private int? _limit;
        public QueryBuilder(string tableName)
        {
            _tableName = tableName;
            _projection = "*";
        }

        public QueryBuilder Select(params string[] columns)
        {
            // Each name is wrapped in backticks; SelectRaw instead takes the projection text
            // exactly as given.
            _projection = string.Join(", ", columns.Select(column => "`" + column + "`").ToArray());
            return this;
        }

        public QueryBuilder SelectRaw(string projection)
        {
            _projection = projection;
            return this;
        }

        public QueryBuilder Where(string[] selectionKeys, object[][] selectionArgs)
        {
            if (selectionKeys == null || selectionKeys.Length == 0)
            { throw new ArgumentException("No selection keys are supplied."); }

            if (selectionArgs == null)
            { throw new ArgumentException("No selection args supplied"); }

            // Every row must hold exactly one value per key, because GenerateQuery looks up the
            // key by the value's position.
            if (selectionArgs.Count(x => x.Length != selectionKeys.Length) > 0)
            { throw new ArgumentException("SelectionArgs does not have equal number of columns."); }

            _selectionKeys = selectionKeys;
            _selectionArgs = selectionArgs;
            return this;
        }

        public QueryBuilder AndWhere(params string[] conditions)
        {
            // This replaces any earlier conditions rather than adding to them.
            _additionalAndConditions = conditions;
            return this;
        }

        public QueryBuilder Take(int numberOfRows)
        {
            _limit = numberOfRows;
            return this;
        }

        public QueryBuilder GroupBy(params string[] columns)
        {
            _groupByKeys = columns;
            return this;
        }

        public DataTable Execute()
        {
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                string query = GenerateQuery();
                MySqlTransactionScope.CurrentDbCommand = new MySqlCommand(query, connection);
                DataSet ds = MySqlHelper.ExecuteDataset(connection, query);

                DataTable table = ds.Tables[0];
                table.TableName = _tableName;
                // The table is removed from the DataSet so it can be returned on its own.
                ds.Tables.Remove(table);
                return table;
            });
        }

        public string GenerateQuery()
        {
            string whereClause = "";
            if (_selectionKeys != null)
            {
                // Rows are joined with OR and values within a row with AND: keys {"id","type"}
                // with args {{1,"a"},{2,"b"}} give id=1 AND type='a' OR id=2 AND type='b'; because
                // AND binds tighter than OR, each row stays a unit.
                string argumentsString = string.Join(" OR ", _selectionArgs.Select(row =>
                {
                    int argIndex = 0;
                    return string.Join(" AND ", row.Select(value =>
                    {
                        string valueStr = FormatValue(value);

                        string retString = _selectionKeys[argIndex] + "=" + valueStr;
                        argIndex++;
                        return retString;
                    }).ToArray());
                }).ToArray());

                // An empty args array produces WHERE (false), which matches no rows.
                whereClause += string.Format("WHERE ({0})", argumentsString == "" ? "false" : argumentsString);
                // The extra conditions sit outside the parentheses, so the inner OR cannot bypass
                // them.
                if (_additionalAndConditions != null && _additionalAndConditions.Length > 0)
                { whereClause += " AND " + string.Join(" AND ", _additionalAndConditions); }
            }
            else if (_additionalAndConditions != null && _additionalAndConditions.Length > 0)
            {
                whereClause += "WHERE " + string.Join(" AND ", _additionalAndConditions);
            }

            if (_groupByKeys != null && _groupByKeys.Length > 0)
            { whereClause += " GROUP BY " + string.Join(", ", _groupByKeys.Select(key => key ?? "").ToArray()); }

            if (_limit != null)
            { whereClause += " LIMIT " + _limit; }

            return string.Format(@"
                    SELECT 
                        {0}
                    FROM      
                        {1}
                        {2}", _projection, _tableName, whereClause);
        }

        /// <summary>
        /// Strings and unknown types are escaped and quoted, numbers use the invariant culture so
        /// decimals always use a dot, bools become TRUE or FALSE, and DateTime becomes a quoted
        /// timestamp.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value is string)
            { return "'" + MySqlHelper.EscapeString((string)value) + "'"; }

            if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint ||
                value is long || value is ulong || value is float || value is double || value is decimal)
            { return Convert.ToString(value, CultureInfo.InvariantCulture); }

            if (value is bool)
            { return (bool)value ? "TRUE" : "FALSE"; }

            if (value is DateTime)
            { return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'"; }

            string text = value.ToString();
            return "'" + MySqlHelper.EscapeString(text) + "'";
        }
    }
}
