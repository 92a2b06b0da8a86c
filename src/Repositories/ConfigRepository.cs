/*
 * Reads the clientid value from the config table over the default connection and parses it as a
 * long; text that does not parse yields 0, and nothing here catches query errors.
 */
using AutoSync.Helpers;

namespace AutoSync.Repositories
{
    public static class ConfigRepository
    {
        public static long GetDbClientId()
        {
            long result = 0;
            long.TryParse(
                new SqlQuery(@"
                SELECT
                    `value`
                FROM
                    `config`
                WHERE
                    `particular` = 'clientid'
                LIMIT 1").ExecuteReader().Rows[0][0].ToString()
                , out result);

            return result;
        }
    }
}
