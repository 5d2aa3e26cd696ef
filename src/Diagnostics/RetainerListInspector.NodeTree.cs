using FFXIVClientStructs.FFXIV.Component.GUI;

namespace Soldavia.DalamudExporter.Diagnostics;

public sealed partial class RetainerListInspector
{
    /// <summary>
    /// Component nodes carry a node type of 1000 or more.
    /// </summary>
    private const ushort FirstComponentNodeType = 1000;

    /// <summary>
    /// Walks a node and everything under it, each node once by address. A hidden node is not drawn,
    /// so neither it nor anything under it is recorded. A component node's own nodes are walked
    /// one level deeper through TraverseComponentTree.
    /// </summary>
    private static unsafe void TraverseNodeTree(
        AtkResNode* node,
        int depth,
        List<RetainerTextNodeObservation> observations,
        HashSet<nint> visited)
    {
        if (node == null || !visited.Add((nint)node) || !node->IsVisible())
        {
            return;
        }

        if (node->Type == NodeType.Text)
        {
            observations.Add(new RetainerTextNodeObservation(
                ObservationIndex: observations.Count,
                NodePointer: (nint)node,
                Depth: depth,
                NodeId: node->NodeId,
                NodeType: node->Type.ToString(),
                IsVisible: true,
                Text: ((AtkTextNode*)node)->NodeText.ToString(),
                Source: "Addon node tree walk (AtkTextNode.NodeText)"));
        }
        else if ((ushort)node->Type >= FirstComponentNodeType && ((AtkComponentNode*)node)->Component != null)
        {
            TraverseComponentTree(&((AtkComponentNode*)node)->Component->UldManager, depth + 1, observations, visited);
        }

        for (var child = node->ChildNode; child != null; child = child->PrevSiblingNode)
        {
            TraverseNodeTree(child, depth + 1, observations, visited);
        }
    }
}
