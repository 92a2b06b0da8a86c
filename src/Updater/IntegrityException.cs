/*
 * Exception type that carries only a message.
 */
using System;
namespace AutoSync.Updater;

public class IntegrityException : Exception
{
    public IntegrityException(string msg) : base(msg) { }
}
