/*
 * Immutable record holding a field name, reason and status as plain strings.
 */
namespace Soldavia.DalamudExporter.Diagnostics;

public sealed record RetainerUnavailableField(string Field, string Reason, string Status);
