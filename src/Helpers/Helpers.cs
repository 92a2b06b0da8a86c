/*
 * Declares handler delegate types for SQL query progress and batch completion events. The worker
 * code reads Percentage and IsSuccess from these argument types.
 */
using AutoSync.Entities;
using System.Collections.Concurrent;
using MySql.Data.MySqlClient;
using System.Web;
using System.Security.Cryptography;
using Ionic.Zip;
using System.Xml.Serialization;
using RestSharp.Deserializers;
using System.Runtime.CompilerServices;
namespace AutoSync.Helpers {
    public delegate void SqlQueryProgressReportEventHandler(object sender, SqlQueryProgressReportEventArgs e);
    public delegate void SqlQueryBatchEventHandler(object sender, SqlQueryBatchEventArgs e);
}
