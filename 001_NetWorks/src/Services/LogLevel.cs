/*
 * Severity of an application log line, from DEBUG (written to the log file only in --diag mode)
 * to ERROR.
 */
namespace NetWorks.Services;

public enum LogLevel
{
    DEBUG,
    INFO,
    SUCCESS,
    WARNING,
    ERROR
}
