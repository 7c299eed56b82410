/*
 * Immutable record holding one announcement's text, severity label, start time and optional end
 * time.
 */
namespace IXLETRA.Launcher.Core.Models;

public sealed record Announcement(
    string Id,
    string Severity,
    string Title,
    string Body,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset? EndsAtUtc);
