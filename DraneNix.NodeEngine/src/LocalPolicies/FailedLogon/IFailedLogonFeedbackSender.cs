/*
 * Sends disable feedback for an account identified only by its SAM account name, asynchronously.
 */
namespace DraneNix.NodeEngine.LocalPolicies.FailedLogon;

public interface IFailedLogonFeedbackSender
{
    Task SendDisableFeedback(string samAccountName);
}
