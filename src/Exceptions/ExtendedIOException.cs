/*
 * Wraps an IOException as the inner exception of a new exception that carries a message chosen by
 * the caller.
 */
using System;
using System.IO;
using MySql.Data.MySqlClient;

namespace AutoSync.Exceptions
{
    class ExtendedIOException : Exception
    {
        public ExtendedIOException(string message, IOException innerException) : base(message, innerException)
        {
        }
    }
}
