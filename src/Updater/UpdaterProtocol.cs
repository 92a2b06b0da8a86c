/*
 * Declares two exception types for update handling: a protocol error that can wrap an underlying
 * exception, and a signature error that carries only a message.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AutoSync.Updater;

public class UpdaterProtocolException : Exception
{
    public UpdaterProtocolException(string msg) : base(msg) { }
    public UpdaterProtocolException(string msg, Exception inner) : base(msg, inner) { }
}

public class SignatureException : Exception
{
    public SignatureException(string msg) : base(msg) { }
}
