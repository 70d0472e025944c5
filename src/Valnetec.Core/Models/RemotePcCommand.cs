/*
 * Immutable request to run a command on a PC, identified by a command id and a 32-digit hex nonce,
 * with approval status starting at Pending.
 */
using System.Text.Json;

namespace Valnetec.Core.Models;

public sealed record RemotePcCommand()
{
    public string Command { get; init; } = "";
    public long? TelegramUserId { get; init; }
    public string? TargetGame { get; init; }
    public Guid CommandId { get; init; } = Guid.NewGuid();
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public string Nonce { get; init; } = Guid.NewGuid().ToString("N");
    public string? DeviceId { get; init; }
    public bool RequiresLocalConfirmation { get; init; } = false;
    public string ApprovalStatus { get; init; } = "Pending";
    public string? ResultMessage { get; init; } = null;
    public DateTime? ExecutedUtc { get; init; } = null;

    /// <summary>
    /// Chains to the parameterless constructor so the initializers run first, then overwrites every
    /// property. A null id, timestamp or nonce gets a fresh value.
    /// </summary>
    public RemotePcCommand(
        string Command,
        long? TelegramUserId = null,
        string? TargetGame = null,
        Guid? CommandId = null,
        DateTime? TimestampUtc = null,
        string? Nonce = null,
        string? DeviceId = null,
        bool RequiresLocalConfirmation = false,
        string ApprovalStatus = "Pending",
        string? ResultMessage = null,
        DateTime? ExecutedUtc = null) : this()
    {
        this.Command = Command;
        this.TelegramUserId = TelegramUserId;
        this.TargetGame = TargetGame;
        this.CommandId = CommandId ?? Guid.NewGuid();
        this.TimestampUtc = TimestampUtc ?? DateTime.UtcNow;
        this.Nonce = Nonce ?? Guid.NewGuid().ToString("N");
        this.DeviceId = DeviceId;
        // Local confirmation is required when the caller asks for it or SecurityCommandPolicy
        // flags the command, so passing false for a dangerous command still yields true.
        this.RequiresLocalConfirmation = RequiresLocalConfirmation || SecurityCommandPolicy.IsDangerous(Command);
        this.ApprovalStatus = ApprovalStatus;
        this.ResultMessage = ResultMessage;
        this.ExecutedUtc = ExecutedUtc;
    }
}
