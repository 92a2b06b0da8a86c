/*
 * Wraps a MySqlException with a message; CreateException builds that message from the driver's
 * text plus the failing query.
 */
using System;
using MySql.Data.MySqlClient;

namespace AutoSync.Exceptions
{
    public class ExtendedMySqlException : Exception
    {
        public ExtendedMySqlException(string message, MySqlException innerException) : base(message, innerException)
        {
        }

        public static ExtendedMySqlException CreateException(MySqlException e, string query)
        {
            // Example: message "Unknown column" and query "SELECT x" give "Unknown
            // column\r\nQuery:\r\nSELECT x", with the original exception kept as InnerException.
            return new ExtendedMySqlException(e.Message + "\r\nQuery:\r\n" + query, e);
        }
    }
}
