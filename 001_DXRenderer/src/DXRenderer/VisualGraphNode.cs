/*
 * Graph node that pairs named metric-check strings with a list of render-pass actions.
 */
namespace DXRenderer;

public class VisualGraphNode
{
    public string Name { get; set; } = "Node";
    public Dictionary<string, string> Checks { get; set; } = [];
    public List<RenderPassNode> Actions { get; set; } = [];
    public bool UseLlm { get; set; } = false;
}
