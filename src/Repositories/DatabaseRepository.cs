/*
 * Static checks that each read one value from a database's config table, keyed by the particular
 * column, over a connection string WelrinexDbHelper builds from the Database entity. They cover
 * reachability, the stored version, whether two databases hold the same version text, and whether
 * the stored branch and terminal ids match the entity. IsOnline and GetDatabaseVersion swallow
 * every exception and return false or -1. IsDatabaseVersionMatch and IsConfigValid let query
 * failures reach the caller.
 */
using AutoSync.Entities;
using AutoSync.Helpers;

namespace AutoSync.Repositories
{
    public abstract class DatabaseRepository
    {
        /// <summary>
        /// Probes the database given by WelrinexDbHelper.LocalDatabase.
        /// </summary>
        public static bool IsOnline()
        {
            return IsOnline(WelrinexDbHelper.LocalDatabase);
        }

        public static bool IsOnline(Database database)
        {
            // An empty IpAddress counts as offline without opening a connection.
            if (database.IpAddress == "")
            {
                return false;
            }

            SqlQuery conn = new SqlQuery("SELECT '1' FROM `config`");
            // Logging is off for this probe; a failure only becomes a false result through the
            // catch below.
            conn.LogError = false;
            conn.ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(database);
            try
            {
                // Online means the probe returned the literal '1'; any exception, such as ToString
                // on a null scalar, ends as false.
                if (conn.ExecuteScalar().ToString().Equals("1"))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        public static decimal GetDatabaseVersion(Database database)
        {
            try
            {
                // Parses with the current culture, so '2.5' gives 2.5; a query error or unparsable
                // text falls through to -1.
                return decimal.Parse(
                    new SqlQuery(
                        @"
                SELECT
                    `value`
                FROM
                    `config`
                WHERE
                    `particular` = 'version'
                LIMIT 1")
                { ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(database) }
                .ExecuteReader().Rows[0][0].ToString());
            }
            catch { }

            return -1;
        }

        public static bool IsDatabaseVersionMatch(Database database1, Database database2)
        {
            SqlQuery conn = new SqlQuery(
                        @"
            SELECT
                `value`
            FROM
                `config`
            WHERE
                `particular` = 'version'
            LIMIT 1")
            { ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(database1) };

            string databaseVersion1 = conn.ExecuteReader().Rows[0][0].ToString();

            // The same query object is reused; only its connection string changes between the two
            // reads.
            conn.ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(database2);
            string databaseVersion2 = conn.ExecuteReader().Rows[0][0].ToString();
            

            // Compares the raw text, so '2.5' and '2.50' count as different even though
            // GetDatabaseVersion parses both to 2.5.
            if (databaseVersion1.Equals(databaseVersion2))
            {
                return true;
            }
            return false;
        }

        public static bool IsConfigValid(Database database)
        {
            // Locking on the entity serializes concurrent checks of the same Database instance.
            lock (database)
            {
                bool result = true;
                string branchIdDatabase = "";
                string terminalIdDatabase = "";

                // Terminal is tested before Branch: a terminal must match both branchid and
                // terminalno, a branch only branchid, and any other Database type is invalid.
                if (database is Terminal)
                {
                    Terminal terminal = ((Terminal)database);
                    branchIdDatabase = terminal.BranchId.ToString();
                    terminalIdDatabase = terminal.Wid.ToString();
                }
                else if (database is Branch)
                {
                    branchIdDatabase = ((Branch)database).Wid.ToString();
                }
                else
                {
                    return false;
                }

                SqlQuery conn = new SqlQuery(
                    @"
                SELECT
                    `value`
                FROM
                    `config`
                WHERE
                    `particular` = 'branchid'
                LIMIT 1");
                conn.ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(database);
                // Results are combined with &=, so the terminalno query still runs when branchid
                // already mismatched.
                result &= conn.ExecuteReader().Rows[0][0].ToString().Equals(branchIdDatabase.ToString());

                if (database is Terminal)
                {
                    conn = new SqlQuery(
                        @"
                    SELECT
                        `value`
                    FROM
                        `config`
                    WHERE
                        `particular` = 'terminalno'
                    LIMIT 1");
                    conn.ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(database);
                    result &= conn.ExecuteReader().Rows[0][0].ToString().Equals(terminalIdDatabase);
                }
                return result;
            }
        }
    }
}
