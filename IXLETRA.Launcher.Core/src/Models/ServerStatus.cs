/*
 * Immutable server status records in which player counts, maintenance info, and the last
 * successful check time are nullable, so each may be absent.
 */
namespace IXLETRA.Launcher.Core.Models;

public sealed record ServerStatus(
    string Status,
    string DisplayName,
    int? OnlinePlayers,
    int? MaxPlayers,
    string RequiredPackVersion,
    int ProtocolVersion,
    MaintenanceInfo? Maintenance,
    DateTimeOffset? LastSuccessfulCheckUtc,
    string ConnectAddress);

public sealed record MaintenanceInfo(
    string Message,
    DateTimeOffset? EndsAtUtc);
