/*
 * Holds the immutable outcome of applying a QoS policy, with DSCP 46 defaults and read-only
 * aliases for its message and log.
 */
using System;
using System.Collections.Generic;

namespace Valnetec.Core.Models;

public sealed record QosPolicyResult
{
    public bool Succeeded { get; init; }
    public int DscpValue { get; init; } = 46; // Expedited Forwarding
    /// <summary>
    /// This string is set on its own and does not follow DscpValue, so setting DscpValue alone
    /// leaves it unchanged.
    /// </summary>
    public string PriorityClass { get; init; } = "Expedited Forwarding (DSCP 46)";
    public IReadOnlyList<string> ConfiguredGames { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = "";
    public IReadOnlyList<string> LogLines { get; init; } = Array.Empty<string>();
    
    /// <summary>
    /// These aliases return Message and LogLines, so setting those two fills both names.
    /// </summary>
    public string SummaryMessage => Message;
    public IReadOnlyList<string> ExecutionLog => LogLines;
}
