/*
 * Holds named nodes, each pairing condition strings mapped to target node names with a list of
 * render passes. Each Tick evaluates the current node's conditions against the given state through
 * VisualConditionEvaluator and picks a target. It switches only when the target exists and at
 * least two seconds have passed since the last switch. CreateDefault builds a hub node whose
 * fallback leads to a seventh node, while the first six nodes each return to the hub on their exit
 * condition.
 */
namespace DXRenderer;

using static App.Text.StringTable;

using System;
using System.Collections.Generic;

/// <summary>
/// Lightweight behavior graph: each node names a target visual state and supplies
/// a small list of render-pass nodes for it. Condition checks drive the transitions.
/// </summary>
public class VisualBehaviorGraph
{
    /// <summary>
    /// Keyed by node name. If the current name is missing, Tick falls back to the DefaultNodeName
    /// entry, so that key must exist or the dictionary indexer throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, VisualGraphNode> _nodes;
    private string _currentNodeName = DefaultNodeName();
    /// <summary>
    /// Starts at zero while now counts seconds since system start, so the very first switch is held
    /// back only if the system has been up for less than two seconds.
    /// </summary>
    private float _lastTransitionTime;
    /// <summary>
    /// Seconds, on the same TickCount64/1000 clock used in Tick.
    /// </summary>
    private const float TransitionCooldown = 2.0f;

    public string CurrentNodeName => _currentNodeName;
    public VisualDirectorBot.MoodPreset Mood { get => _mood; set => _mood = value; }
    private VisualDirectorBot.MoodPreset _mood = VisualDirectorBot.MoodPreset.Energetic;

    /// <summary>
    /// Stores the caller's dictionary itself, not a copy, so later changes to it are seen by the
    /// next Tick.
    /// </summary>
    public VisualBehaviorGraph(Dictionary<string, VisualGraphNode> nodes) => _nodes = nodes;

    /// <summary>
    /// Indexer initializers overwrite a repeated key instead of throwing, so if two name or
    /// condition functions returned the same string, the later entry would silently replace the
    /// earlier one.
    /// </summary>
    public static VisualBehaviorGraph CreateDefault()
    {
        // Trace: in the hub, if none of the six enter conditions holds, the fallback targets
        // NodeName7. From there only the fifth and sixth enter conditions lead away, and those
        // nodes return to the hub on their exit conditions.
        var nodes = new Dictionary<string, VisualGraphNode>
        {
            [DefaultNodeName()] = new()
            {
                Name = DefaultNodeName(),
                Checks = new Dictionary<string, string>
                {
                    [EnterNode1Condition()] = NodeName1(),
                    [EnterNode2Condition()] = NodeName2(),
                    [EnterNode3Condition()] = NodeName3(),
                    [EnterNode4Condition()] = NodeName4(),
                    [EnterNode5Condition()] = NodeName5(),
                    [EnterNode6Condition()] = NodeName6(),
                    [AlwaysCondition()] = NodeName7(),
                },
            },
            [NodeName1()] = new VisualGraphNode
            {
                Name = NodeName1(),
                Checks = new Dictionary<string, string>
                {
                    [ExitNode1Condition()] = DefaultNodeName(),
                    [AlwaysCondition()] = NodeName1(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                    new ParticlePassNode { Name = ParticlePassName(), Blend = BlendMode.Add, BlendWeight = 1.0f, ParticleCount = 65536, VortexStrength = 3.0f },
                    new BeamPassNode { Name = BeamsName(), Blend = BlendMode.Add, BlendWeight = 0.8f, BeamCount = 48 },
                },
            },
            [NodeName2()] = new VisualGraphNode
            {
                Name = NodeName2(),
                Checks = new Dictionary<string, string>
                {
                    [ExitNode2Condition()] = DefaultNodeName(),
                    [AlwaysCondition()] = NodeName2(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                    new BeamPassNode { Name = BeamsName(), Blend = BlendMode.Add, BlendWeight = 0.5f, BeamCount = 24 },
                },
            },
            [NodeName3()] = new VisualGraphNode
            {
                Name = NodeName3(),
                Checks = new Dictionary<string, string>
                {
                    [ExitNode3Condition()] = DefaultNodeName(),
                    [AlwaysCondition()] = NodeName3(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                    new ParticlePassNode { Name = ParticlePassName(), Blend = BlendMode.Add, BlendWeight = 0.7f, ParticleCount = 32768, VortexStrength = 1.5f },
                },
            },
            [NodeName4()] = new VisualGraphNode
            {
                Name = NodeName4(),
                Checks = new Dictionary<string, string>
                {
                    [ExitNode4Condition()] = DefaultNodeName(),
                    [AlwaysCondition()] = NodeName4(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                    new BeamPassNode { Name = BeamsName(), Blend = BlendMode.Add, BlendWeight = 0.3f, BeamCount = 8, BeamThickness = 0.01f },
                },
            },
            [NodeName5()] = new VisualGraphNode
            {
                Name = NodeName5(),
                Checks = new Dictionary<string, string>
                {
                    [ExitNode5Condition()] = DefaultNodeName(),
                    [AlwaysCondition()] = NodeName5(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                    new BeamPassNode { Name = BeamsName(), Blend = BlendMode.Add, BlendWeight = 0.6f, BeamCount = 32 },
                },
            },
            [NodeName6()] = new VisualGraphNode
            {
                Name = NodeName6(),
                Checks = new Dictionary<string, string>
                {
                    [ExitNode6Condition()] = DefaultNodeName(),
                    [AlwaysCondition()] = NodeName6(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                },
            },
            [NodeName7()] = new VisualGraphNode
            {
                Name = NodeName7(),
                Checks = new Dictionary<string, string>
                {
                    [EnterNode5Condition()] = NodeName5(),
                    [EnterNode6Condition()] = NodeName6(),
                    [AlwaysCondition()] = NodeName7(),
                },
                Actions = new List<RenderPassNode>
                {
                    new FullscreenPassNode { Name = BackgroundPassName(), ShaderName = StringResource71() },
                    new BeamPassNode { Name = BeamsName(), Blend = BlendMode.Add, BlendWeight = 0.25f, BeamCount = 12 },
                },
            },
        };

        return new VisualBehaviorGraph(nodes);
    }

    // Evaluate the graph and return the current node's actions.
    public List<RenderPassNode> Tick(VisualEvalState state, VisualDirectorBot.MoodPreset mood)
    {
        // The argument replaces the stored Mood on every call, so a value set through the property
        // lasts only until the next Tick.
        _mood = mood;
        // Environment.TickCount64 is milliseconds since system start, so this gives seconds.
        float now = Environment.TickCount64 / 1000f;

        // A current name that matches no node resets to the default node at once, without waiting
        // for the cooldown.
        if (!_nodes.TryGetValue(_currentNodeName, out var node))
        {
            _currentNodeName = DefaultNodeName();
            node = _nodes[DefaultNodeName()];
        }

        // Evaluate transitions
        string target = AlwaysCondition();
        // Checks are read in the dictionary's enumeration order, and the first true condition
        // wins. The AlwaysCondition entry only records a fallback and keeps scanning, so it acts
        // as the default wherever it sits. If nothing matches and no fallback exists, target keeps
        // the AlwaysCondition string, and ContainsKey rejects it unless some node has that name.
        foreach (var kvp in node.Checks)
        {
            if (kvp.Key == AlwaysCondition())
            {
                target = kvp.Value;
                continue;
            }

            if (VisualConditionEvaluator.Eval(kvp.Key, state))
            {
                target = kvp.Value;
                break;
            }
        }

        // Apply transition with cooldown
        if (target != _currentNodeName
            && _nodes.ContainsKey(target)
            && (now - _lastTransitionTime) >= TransitionCooldown)
        {
            // Example: at now = 100.0 with the last switch at 98.5, only 1.5 s have passed, so the
            // current node's actions are returned. The same target is re-chosen on later ticks and
            // taken once now reaches 100.5.
            DebugLogger.Info(TransitionLogPrefix() + _currentNodeName + TransitionArrow() + target);
            _currentNodeName = target;
            _lastTransitionTime = now;
            node = _nodes[_currentNodeName];
        }

        // Returns the node's own list, so a caller that modifies it changes the graph.
        return node.Actions;
    }
}
