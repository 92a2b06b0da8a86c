/*
 * Wraps a ZlibException as the inner exception of a new exception that carries a message chosen by
 * the caller.
 */
using System;
using MySql.Data.MySqlClient;
using Ionic.Zlib;

namespace AutoSync.Exceptions
{
    class ExtendedZlibException : Exception
    {
        public ExtendedZlibException(string message, ZlibException innerException) : base(message, innerException)
        {
        }
    }
}
