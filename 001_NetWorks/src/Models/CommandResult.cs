/*
 * The outcome of one external command (netsh, ipconfig, PowerShell): exit code 0 counts as Success.
 */
namespace NetWorks.Models;

public class CommandResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
    public int ExitCode { get; set; }
}
