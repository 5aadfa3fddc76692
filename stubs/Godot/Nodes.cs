// Stand-in for Godot's node tree, controls and tweens (see Core.cs): a plain tree of nodes, a
// queued node freed at the next frame, tweens that run their steps in order as frames pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private Node? _parent;

    public StringName Name { get; set; } = "";

    public Node? GetParent() => _parent;

    /// <summary>
    /// A node that already has a parent throws here, while Godot only prints an error. This stub
    /// also keeps duplicate sibling names, which Godot renames to keep them unique.
    /// </summary>
    public void AddChild(Node node)
    {
        if (node._parent != null)
        {
            throw new InvalidOperationException("Can't add child '" + node.Name + "': it already has a parent.");
        }
        node._parent = this;
        _children.Add(node);
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            throw new InvalidOperationException("Can't remove child '" + node.Name + "': it is not a child of this node.");
        }
        _children.Remove(node);
        node._parent = null;
    }

    /// <summary>
    /// Matches names exactly; nodes made in code have no owner, so an owned-only search finds none.
    /// </summary>
    public Node? FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var child in owned ? Enumerable.Empty<Node>() : _children)
        {
            if (child.Name.ToString() == pattern)
            {
                return child;
            }
            if (recursive && child.FindChild(pattern, true, owned) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    public void QueueFree() => SceneTree.Current.QueuedForDeletion.Add(this);

    public Tween CreateTween()
    {
        var tween = new Tween(this);
        SceneTree.Current.Tweens.Add(tween);
        return tween;
    }

    internal void Free()
    {
        foreach (var child in _children.ToArray())
        {
            child.Free();
        }
        _parent?._children.Remove(this);
        _parent = null;
        Freed = true;
    }
}

public class Control : Node
{
    public enum SizeFlags
    {
        ExpandFill = 3,
    }

    public SizeFlags SizeFlagsHorizontal { get; set; }
}

public class HBoxContainer : Control
{
}

public class Label : Control
{
    public string Text { get; set; } = "";
}

public class Range : Control
{
    private double _value;

    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler? ValueChanged;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 0.01;

    public double Value
    {
        get => _value;
        // The value is clamped but not snapped to Step, unlike Godot's Range, which rounds to the
        // step before it emits the value-changed signal.
        set
        {
            var clamped = Math.Clamp(value, MinValue, MaxValue);
            if (clamped == _value)
            {
                return;
            }
            _value = clamped;
            ValueChanged?.Invoke(clamped);
        }
    }
}

public class HSlider : Range
{
}

/// <summary>
/// Steps run one after another: a property step moves a property, named in snake_case, to its final
/// value over its duration; a callback step calls once. A tween dies with the node that made it.
/// </summary>
public class Tween : GodotObject
{
    public enum EaseType
    {
        In,
        Out,
    }

    public enum TransitionType
    {
        Linear,
        Cubic = 7,
    }

    private readonly Node _boundNode;
    private readonly Queue<(GodotObject? Target, string Property, double To, double Duration, Callable? Callback)> _steps = new();
    private EaseType _ease;
    private TransitionType _trans;
    private double _elapsed;
    private double? _from;

    internal Tween(Node boundNode) => _boundNode = boundNode;

    internal bool Running { get; private set; } = true;

    /// <summary>
    /// The ease and transition are read when each frame advances, so they apply to every step
    /// whenever they were set. In Godot they only set the default for steps added afterwards.
    /// </summary>
    public Tween SetEase(EaseType ease)
    {
        _ease = ease;
        return this;
    }

    public Tween SetTrans(TransitionType trans)
    {
        _trans = trans;
        return this;
    }

    public void TweenProperty(GodotObject @object, string property, double finalVal, double duration) =>
        _steps.Enqueue((@object, property, finalVal, duration, null));

    public void TweenCallback(Callable callback) => _steps.Enqueue((null, "", 0, 0, callback));

    public void Kill() => Running = false;

    internal void Advance(double delta)
    {
        _elapsed += delta;
        while (Running && _steps.TryPeek(out var step))
        {
            if (!IsInstanceValid(_boundNode))
            {
                Kill();
                return;
            }
            if (step.Callback is { } callback)
            {
                _steps.Dequeue();
                callback.Call();
                continue;
            }

            var target = step.Target!;
            var property = target.GetType().GetProperty(string.Concat(
                step.Property.Split('_').Select(word => char.ToUpperInvariant(word[0]) + word[1..])))!;
            _from ??= Convert.ToDouble(property.GetValue(target));
            var t = Math.Min(1.0, _elapsed / step.Duration);
            // Only the cubic transition is shaped here; every other transition type moves
            // linearly.
            var eased = _trans != TransitionType.Cubic ? t : _ease == EaseType.Out ? 1 - Math.Pow(1 - t, 3) : t * t * t;
            property.SetValue(target, Convert.ChangeType(_from.Value + (step.To - _from.Value) * eased, property.PropertyType));
            if (t < 1.0)
            {
                return;
            }
            _elapsed -= step.Duration;
            _from = null;
            _steps.Dequeue();
        }
        Running = false;
    }
}
