/*
 * Holds the outcome of a firewall preparation step: a success flag, a message and a list of
 * blocking rules that is empty by default.
 */
using System;
using System.Collections.Generic;

namespace NetWorks.Services.MicroDhcp;

public sealed class FirewallPrepareResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<string> BlockingRules { get; init; } = Array.Empty<string>();
}
