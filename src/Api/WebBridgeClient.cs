/*
 * Immutable positional records for pairing and plugin auth data, with every timestamp kept as a
 * raw string rather than a parsed date.
 */
namespace Soldavia.DalamudExporter.Api;

public sealed record PairingCodeResponse(
    string PairingId,
    string PairingCode,
    string ExpiresAt
);

/// <summary>
/// Only Paired and ExpiresAt must be supplied; the other four members default to null when omitted.
/// </summary>
public sealed record PairingStatusResponse(
    bool Paired,
    string ExpiresAt,
    string? CompletedAt = null,
    string? CompletedByUserId = null,
    string? PluginSessionId = null,
    string? DeviceToken = null
);

public sealed record PluginAuthContextResponse(
    string PluginSessionId,
    string PluginDeviceId,
    string UserId
);
