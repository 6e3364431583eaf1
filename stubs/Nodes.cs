// Stand-in for the Godot 4 engine (not Godot itself): the node types and input, only the members that src/ and
// the start call. The floor is the plane y = 0; an area's shape is an axis-aligned box; RotateX and RotateY add to
// the Euler angle; sound is not played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class Node3D : Node
    {
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }

        public void RotateX(float angle) => Rotation += new Vector3(angle, 0, 0);
        public void RotateY(float angle) => Rotation += new Vector3(0, angle, 0);

        public Transform3D GlobalTransform
        {
            get
            {
                var local = new Transform3D(Basis.FromEuler(Rotation), Position);
                return GetParent() is Node3D parent ? parent.GlobalTransform * local : local;
            }
        }
    }

    public class CharacterBody3D : Node3D
    {
        private bool onFloor;
        public Vector3 Velocity { get; set; }

        public bool IsOnFloor() => onFloor;

        public bool MoveAndSlide()
        {
            Vector3 position = Position + Velocity * (float)SceneTree.Delta;
            onFloor = position.Y <= 0;
            if (onFloor)
            {
                position.Y = 0;
                if (Velocity.Y < 0)
                    Velocity = Velocity with { Y = 0 };
            }
            Position = position;
            // Always false, where Godot's MoveAndSlide returns true when the body collided, as on
            // landing.
            return false;
        }
    }

    public class StaticBody3D : Node3D { }

    public abstract class Shape3D : GodotObject { }

    public class BoxShape3D : Shape3D
    {
        public Vector3 Size { get; set; } = new(1, 1, 1);
    }

    public class CollisionShape3D : Node3D
    {
        public Shape3D Shape { get; set; }
    }

    public class Area3D : Node3D
    {
        private readonly HashSet<Node3D> inside = new();
        public event Action<Node3D> BodyEntered;

        internal void Check(IEnumerable<Node3D> bodies)
        {
            foreach (Node3D body in bodies)
            {
                bool isIn = GetChildren().OfType<CollisionShape3D>().Any(shape =>
                {
                    // Only the body's origin is tested against the box, where Godot overlaps the
                    // body's own collision shapes.
                    Vector3 d = body.GlobalTransform.Origin - shape.GlobalTransform.Origin;
                    Vector3 half = ((BoxShape3D)shape.Shape).Size * 0.5f;
                    return Math.Abs(d.X) <= half.X && Math.Abs(d.Y) <= half.Y && Math.Abs(d.Z) <= half.Z;
                });
                if (!isIn)
                    inside.Remove(body);
                else if (inside.Add(body))
                    BodyEntered?.Invoke(body);
            }
        }
    }

    public class Camera3D : Node3D
    {
        public float Fov { get; set; } = 75;
    }

    public class XRCamera3D : Camera3D { }

    public class AnimationPlayer : Node
    {
        public string CurrentAnimation { get; set; } = "";
        public void Play(string name) => CurrentAnimation = name;
    }

    /// <summary>Plays nothing: a stream ends on the frame after it starts.</summary>
    public class AudioStreamPlayer : Node
    {
        public event Action Finished;
        public AudioStream Stream { get; set; }
        public bool Playing { get; private set; }

        public void Play()
        {
            Playing = Stream != null;
            if (Playing)
                Console.WriteLine($"sound: {Stream.ResourcePath}");
        }

        public override void _PhysicsProcess(double delta)
        {
            if (!Playing)
                return;
            Playing = false;
            Finished?.Invoke();
        }
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = new(1, 1, 1);

        public bool IsVisibleInTree() => Visible && (GetParent() is not CanvasItem parent || parent.IsVisibleInTree());
    }

    public class Node2D : CanvasItem
    {
        public Vector2 Position { get; set; }
    }

    public class Sprite2D : Node2D { }

    public class Control : CanvasItem
    {
        public enum SizeFlags { ShrinkBegin = 0, ShrinkCenter = 4 }
        public enum CursorShape { PointingHand = 2 }
        public SizeFlags SizeFlagsVertical { get; set; }
        public CursorShape MouseDefaultCursorShape { get; set; }
    }

    public class Label : Control
    {
        public string Text { get; set; } = "";
    }

    public class Button : Control
    {
        public event Action Pressed;
        public string Text { get; set; } = "";
        public bool Disabled { get; set; }

        /// <summary>Stands for the mouse click that the GUI delivers: a disabled button ignores it.</summary>
        public void Click()
        {
            if (!Disabled)
                Pressed?.Invoke();
        }
    }

    public class PanelContainer : Control { }

    public class VBoxContainer : Control { }

    public class ColorRect : Control
    {
        public Color Color { get; set; } = new(1, 1, 1);
    }

    public enum Key { Shift, Ctrl, Space, A, D, S, W, Left, Right, Up, Down }

    public class InputEvent : GodotObject { }

    public class InputEventKey : InputEvent
    {
        public Key Keycode { get; set; }
        public bool Pressed { get; set; }
    }

    public class InputEventMouseMotion : InputEvent
    {
        public Vector2 Relative { get; set; }
    }

    public static class Input
    {
        public enum MouseModeEnum { Visible, Hidden, Captured }
        private static readonly HashSet<Key> held = new();
        private static readonly Queue<InputEvent> events = new();
        public static MouseModeEnum MouseMode { get; set; }

        public static bool IsKeyPressed(Key keycode) => held.Contains(keycode);

        /// <summary>ui_left, ui_right, ui_up and ui_down are the arrow keys.</summary>
        public static bool IsActionPressed(string action) =>
            action.StartsWith("ui_") && Enum.TryParse(action[3..], true, out Key key) && held.Contains(key);

        public static void ParseInputEvent(InputEvent @event)
        {
            if (@event is InputEventKey key && key.Pressed)
                held.Add(key.Keycode);
            else if (@event is InputEventKey released)
                held.Remove(released.Keycode);
            events.Enqueue(@event);
        }

        internal static IEnumerable<InputEvent> TakeEvents()
        {
            while (events.Count > 0)
                yield return events.Dequeue();
        }
    }
}
