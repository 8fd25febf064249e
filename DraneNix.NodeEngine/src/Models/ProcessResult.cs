namespace DraneNix.NodeEngine.Models;

/// <summary>
/// Exit code and captured output of one finished process.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Throws with the message, the exit code and stderr when the process did not exit with 0.
    /// </summary>
    public void EnsureSuccess(string message)
    {
        if (ExitCode != 0)
        {
            throw new InvalidOperationException($"{message} Exit code: {ExitCode}. {StdErr.Trim()}");
        }
    }
}
