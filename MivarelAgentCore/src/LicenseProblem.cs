namespace Mivarel.Agent.Core;

/// <summary>Why the device is not licensed.</summary>
public enum LicenseProblem { None, NoKey, NoSubscription, InvalidKey, Network, BadResponse }
