/*
 * Positional records that hold plain snapshots of addon, agent, AtkValue, text node and retainer
 * row data, with value equality and no behavior.
 */
namespace Soldavia.DalamudExporter.Diagnostics;

public sealed record AddonMetadata(
    bool IsNull,
    bool IsReady,
    bool IsVisible,
    string Name,
    ushort Id,
    int AtkValuesCount,
    string Source);

public sealed record AgentMetadata(
    bool IsNull,
    bool IsAgentActive,
    bool IsAddonReady,
    bool IsAddonShown,
    ushort AddonId,
    string Source);

public sealed record AtkValueObservation(
    int Index,
    string ValueType,
    string Value);

/// <summary>
/// NodePointer is stored as a raw address, so equality compares the pointer itself, not the node it
/// points to.
/// </summary>
public sealed record RetainerTextNodeObservation(
    int ObservationIndex,
    nint NodePointer,
    int Depth,
    uint NodeId,
    string NodeType,
    bool IsVisible,
    string Text,
    string Source);

/// <summary>
/// ListPosition and VisibleRowNumber are separate fields, so a row's list position and its shown
/// row number can differ.
/// </summary>
public sealed record RetainerRowCandidate(
    int ListPosition,
    int VisibleRowNumber,
    string DisplayName,
    string NoteOrComment,
    string UniqueIdentifier,
    string AdditionalVisibleMetadata,
    string Source);
