namespace DraneNix.Core.Models.Policy;

/// <summary>
/// The operator's choice for one policy: its value, list keys and element choices.
/// </summary>
public sealed class PolicySelection
{
    public string Value { get; set; } = string.Empty;
    public List<string> ListKeys { get; set; } = [];
    public List<PolicyElementSelection> Elements { get; set; } = [];
}

public sealed class PolicyElementSelection
{
    public string IdName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public List<PolicyElementItemSelection> Childs { get; set; } = [];
}

public sealed class PolicyElementItemSelection
{
    public string IdName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public List<PolicyElementItemSelection> Childs { get; set; } = [];
}

/// <summary>
/// A policy of the catalogue.
/// </summary>
public sealed class Policy
{
}
