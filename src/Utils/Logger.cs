namespace AutoSync.Utils;

/// <summary>
/// Severity of a log line.
/// </summary>
public enum LogLevel
{
    Info,
    Warning,
    Error,
}

/// <summary>Destination for log lines, e.g. the Log tab.</summary>
public interface ILogSink
{
    /// <summary>
    /// Each line is tagged with its job name so the Log tab can group it.
    /// </summary>
    void Write(LogLevel level, string job, string message);
}

/// <summary>
/// Single-execution runs log under their own job name so they stream live to the Log tab;
/// scheduled and startup runs log under "Automatic" so unattended activity never floods
/// the log during a manual session.
/// </summary>
public enum JobSource
{
    SingleExecution,
    Automatic,
}
