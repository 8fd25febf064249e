/*
 * Runs a PowerShell script passed as text and returns its result asynchronously, with
 * cancellation.
 */
namespace DraneNix.NodeEngine.LocalPolicies.Abstractions;

public interface IPowerShellRunner
{
    Task<PowerShellResult> RunAsync(string script, CancellationToken cancellationToken);
}
