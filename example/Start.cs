// The start: the host's part that the Godot engine does for the game. It builds the main scene in code, with the
// scripts on their nodes, connects the scene's signals, and runs the frames on commands read from standard input,
// one a line, printing the screen after each:
//   wait S          S seconds of game time
//   click TEXT      click the visible button with that text
//   hold KEYS S     hold keys such as W+Shift for S seconds
//   look DX DY      one mouse motion
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot;

public class Start
{
    public readonly SceneTree Tree = new();

    /// <summary>
    /// Attaching the finished scene to Root is what runs _Ready, children before parent and once
    /// per node; Scene builds under a node with no tree, so its signal connections are in place
    /// before any _Ready.
    /// </summary>
    public Start() => Tree.Root.AddChild(Scene());

    public static void Main()
    {
        var start = new Start();
        Console.WriteLine(start.Screen());
        for (string line; (line = Console.ReadLine()) != null;)
            Console.WriteLine(start.Run(line.Trim()));
    }

    /// <summary>
    /// The names form the paths that GetNode and the tests look up. Nodes made with alpha 0 still
    /// count as visible, so Screen lists them at opacity 0; the hidden DialogSystem hides its
    /// subtree from Screen and from click.
    /// </summary>
    private static Node3d Scene()
    {
        var root = new Node3d { Name = "Node3d" };
        Add(root, new XRCamera3D { Name = "XRCamera3D", Position = new(0, 1.5f, 6) });
        var body = Add(root, new Player { Name = "CharacterBody", Position = new(0, 0, 3) });
        Add(Add(body, new Node3D { Name = "CameraYaw" }), new Node3D { Name = "CameraPitch" });
        var control = Add(root, new Control { Name = "Control" });
        Add(control, new Label { Name = "Wakeup", Modulate = new(1, 1, 1, 0) });
        var leave = Add(control, new Button { Name = "Leave", Text = "Вийти", Modulate = new(1, 1, 1, 0) });
        Add(control, new ColorRect { Name = "ColorRect", Color = new(0, 0, 0, 0) });
        var dialog = Add(root, new DialogSystem { Name = "DialogSystem", Visible = false });
        var panel = Add(dialog, new PanelContainer { Name = "PanelContainer" });
        Add(panel, new Label { Name = "Label" });
        Add(panel, new VBoxContainer { Name = "ChoicesContainer" });
        Add(dialog, new Button { Name = "Button", Text = "Далі" });
        var area = Add(root, new TriggerArea { Name = "TriggerArea", Position = new(0, 1, 0) });
        Add(area, new CollisionShape3D { Name = "CollisionShape3D", Shape = new BoxShape3D { Size = new(4, 2, 2) } });
        Add(Add(root, new Node3D { Name = "Dog", Position = new(2, 0, -3) }), new AnimationPlayer { Name = "AnimationPlayer" });
        var table = Add(root, new Node3D { Name = "Table", Position = new(-2, 0, -3) });
        Add(Add(table, new Node3D { Name = "Side table" }), new Node3D { Name = "Kielbasa", Position = new(0, 1, 0) });
        var ace = Add(root, new Control { Name = "Ace" });
        foreach (string name in new[] { "Phoenix", "Dog2", "Obidz", "Sbk" })
            Add(ace, new Sprite2D { Name = name, Position = new(-200, 300) });
        Add(Add(root, new Node3D { Name = "Walls" }), new Node3D { Name = "out", Position = new(0, 3, 0) });
        var redButton = Add(root, new RedButton { Name = "RedButton", Position = new(-3, 1, -2) });
        var press = Add(redButton, new Button { Name = "Button", Text = "Кнопка" });

        Connect(leave, "Pressed", root, "OnLeaveButtonPressed");
        Connect(area, "BodyEntered", area, "OnBodyEntered");
        Connect(press, "Pressed", redButton, "_on_button_pressed");
        return root;
    }

    private static T Add<T>(Node parent, T child) where T : Node
    {
        parent.AddChild(child);
        return child;
    }

    /// <summary>Connects a signal to a handler by name, as the scene file does.</summary>
    private static void Connect(object source, string signal, Node target, string method)
    {
        // A name with no matching event or method makes a lookup null and the call throw, as does
        // a handler whose parameters don't fit the event's delegate type.
        EventInfo e = source.GetType().GetEvent(signal);
        MethodInfo handler = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        e.AddEventHandler(source, Delegate.CreateDelegate(e.EventHandlerType, target, handler));
    }

    public string Run(string command)
    {
        // Only the first space splits off the verb, so "click A B" matches the text "A B", while
        // args, split on every space, only serves to count words.
        string[] words = command.Split(' ', 2);
        string[] args = words.Length > 1 ? words[1].Split(' ') : new string[0];
        switch (words[0])
        {
            case "wait" when args.Length == 1:
                // Seconds become frames at 60 a second: wait 2.1 gives 126 frames.
                Frames(Number(args[0]) * 60);
                break;
            case "click" when args.Length > 0:
                // First match in tree order with exactly this text and no hidden CanvasItem above
                // it; a disabled button is still found, and Click then does nothing.
                Button button = Tree.Root.Walk().OfType<Button>().FirstOrDefault(b => b.Text == words[1] && b.IsVisibleInTree());
                if (button == null)
                    return $"no visible button \"{words[1]}\"";
                button.Click();
                // One frame lets queued frees and new tweens take their first step before the
                // screen is read.
                Frames(1);
                break;
            case "hold" when args.Length == 2:
                // Names parse ignoring case, so W+shift gives W and Shift; an unknown name throws.
                Key[] keys = args[0].Split('+').Select(k => Enum.Parse<Key>(k, true)).ToArray();
                foreach (Key key in keys)
                    Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
                Frames(Number(args[1]) * 60);
                // IsKeyPressed turns false at once, but the release events only reach _Input on
                // the next frame.
                foreach (Key key in keys)
                    Input.ParseInputEvent(new InputEventKey { Keycode = key });
                break;
            case "look" when args.Length == 2:
                Input.ParseInputEvent(new InputEventMouseMotion { Relative = new(Number(args[0]), Number(args[1])) });
                Frames(1);
                break;
            default:
                return "commands: wait S | click TEXT | hold KEYS S | look DX DY";
        }
        return Screen();
    }

    /// <summary>
    /// Invariant culture reads "0.5" alike under any locale; text that is no number throws.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private void Frames(float count)
    {
        // Rounds to the nearest frame, at least one: wait 1.48 is 88.8, so 89 frames; halves round
        // to even, so 2.5 gives 2.
        for (int i = 0; i < Math.Max(1, Math.Round(count)); i++)
            Tree.Frame();
    }

    /// <summary>The mouse mode, each visible text and button, and where the objects stand.</summary>
    public string Screen()
    {
        var screen = new StringBuilder($"mouse {Input.MouseMode}\n");
        // Skips Root and the level node, and the path drops the same two ancestors, so the Leave
        // button prints as Control/Leave.
        foreach (Node node in Tree.Root.Walk().Skip(2))
        {
            string path = string.Join("/", Ancestry(node).Reverse().Skip(2).Select(n => n.Name));
            // Labels, buttons, rects and sprites print only while visible in the tree; every
            // Node3D prints, a camera with its fov, and a non-zero rotation in degrees, so a Y of
            // -π/2 reads (0, -90, 0). Other nodes give null and are left out.
            string line = node switch
            {
                Label label when label.IsVisibleInTree() => $"\"{label.Text}\" opacity {F(Opacity(label))}",
                Button b when b.IsVisibleInTree() => $"button [{b.Text}] opacity {F(Opacity(b))}{(b.Disabled ? " disabled" : "")}",
                ColorRect r when r.IsVisibleInTree() => $"color ({F(r.Color.R)}, {F(r.Color.G)}, {F(r.Color.B)}, {F(r.Color.A)})",
                Sprite2D s when s.IsVisibleInTree() => $"at ({F(s.Position.X)}, {F(s.Position.Y)}) opacity {F(Opacity(s))}",
                Node3D n => $"at {V(n.Position)}{(n.Rotation == Vector3.Zero ? "" : $" rotation {V(n.Rotation * (180 / Mathf.Pi))}")}"
                    + (n is Camera3D c ? $" fov {F(c.Fov)}" : ""),
                AnimationPlayer a => $"plays {a.CurrentAnimation}",
                _ => null,
            };
            if (line != null)
                screen.Append($"{path}: {line}\n");
        }
        if (Tree.Root.GetChildren().Count == 0)
            screen.Append("the scene is empty: the level was freed");
        return screen.ToString().TrimEnd();
    }

    private static System.Collections.Generic.IEnumerable<Node> Ancestry(Node node)
    {
        for (; node != null; node = node.GetParent())
            yield return node;
    }

    /// <summary>
    /// Product of the alpha of the node and each CanvasItem above it, so a button at 0.5 under a
    /// Control at 1 shows 0.5; other ancestors count for nothing.
    /// </summary>
    private static float Opacity(Node node) => Ancestry(node).OfType<CanvasItem>().Aggregate(1f, (a, c) => a * c.Modulate.A);
    /// <summary>
    /// Rounds to two places and drops trailing zeros, so 0.970 prints 0.97 and 1.0 prints 1; adding
    /// 0f turns -0 into 0, so -0 never prints.
    /// </summary>
    private static string F(float value) => (MathF.Round(value, 2) + 0f).ToString("0.##", CultureInfo.InvariantCulture);
    private static string V(Vector3 v) => $"({F(v.X)}, {F(v.Y)}, {F(v.Z)})";
}
