// Stand-in for the Godot 4 engine (not Godot itself): the node tree, the main loop and tweens, only the members
// that src/ and the start call. A frame delivers input, runs _PhysicsProcess, steps the tweens, checks the areas,
// then frees what was queued. Tweens move linearly: SetEase and SetTrans are taken and ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot
{
    public class GodotObject { }

    public class Node : GodotObject
    {
        private readonly List<Node> children = new();
        private static int unnamed;
        private Node parent;
        private bool ready;
        internal SceneTree tree;
        internal bool freed;

        public string Name { get; set; } = "";
        internal SceneTree Tree => parent?.Tree ?? tree;

        public virtual void _Ready() { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _PhysicsProcess(double delta) { }

        public void AddChild(Node node)
        {
            // Godot refuses, with an error, a node that already has a parent; this stub just takes
            // it over and leaves it in the old parent's child list as well.
            node.parent = this;
            if (node.Name == "")
                node.Name = $"@{node.GetType().Name}@{++unnamed}";
            children.Add(node);
            if (Tree != null)
                node.Enter();
        }

        private void Enter()
        {
            foreach (Node child in children.ToList())
                child.Enter();
            if (!ready)
            {
                ready = true;
                _Ready();
            }
        }

        /// <summary>
        /// Keeps the local position and rotation, where Godot's Reparent by default keeps the
        /// global transform.
        /// </summary>
        public void Reparent(Node newParent)
        {
            parent.children.Remove(this);
            newParent.AddChild(this);
        }

        public Node GetParent() => parent;
        public T GetChild<T>(int idx) where T : class => (T)(object)children[idx];
        public List<Node> GetChildren() => children.ToList();

        public T GetNode<T>(NodePath path) where T : class
        {
            Node node = this;
            // Only names and ".." are resolved; Godot also reads "." and absolute paths starting
            // with "/", which here find nothing.
            foreach (string name in path.Path.Split('/'))
                node = name == ".." ? node?.parent : node?.children.FirstOrDefault(c => c.Name == name);
            if (node == null)
                Console.Error.WriteLine($"ERROR: Node not found: \"{path.Path}\" (relative to \"{Name}\").");
            return (T)(object)node;
        }

        public void QueueFree() => Tree?.Queued.Add(this);

        internal void Free()
        {
            parent?.children.Remove(this);
            foreach (Node node in Walk())
                node.freed = true;
        }

        public Tween CreateTween() => new(this);

        /// <summary>This node and all below it, in tree order.</summary>
        public IEnumerable<Node> Walk() => children.ToList().SelectMany(c => c.Walk()).Prepend(this);
    }

    /// <summary>The main loop; the host builds the scene under Root and runs the frames.</summary>
    public class SceneTree
    {
        public const double Delta = 1.0 / 60;
        public Node Root { get; }
        internal readonly List<Tween> Tweens = new();
        internal readonly List<Node> Queued = new();

        public SceneTree() => Root = new Node { Name = "root", tree = this };

        public void Frame()
        {
            foreach (InputEvent @event in Input.TakeEvents())
                foreach (Node node in Root.Walk())
                    node._Input(@event);
            foreach (Node node in Root.Walk())
                node._PhysicsProcess(Delta);
            foreach (Tween tween in Tweens.ToList())
                tween.Step(Delta);
            var bodies = Root.Walk().OfType<CharacterBody3D>().ToList();
            foreach (Area3D area in Root.Walk().OfType<Area3D>())
                area.Check(bodies);
            foreach (Node node in Queued.Where(n => !n.freed).ToList())
                node.Free();
            Queued.Clear();
            Tweens.RemoveAll(t => !t.IsValid());
        }
    }

    public class Tween : GodotObject
    {
        public enum EaseType { InOut = 2 }
        public enum TransitionType { Elastic = 6, Cubic = 7, Back = 10 }

        public event Action Finished;
        private readonly Node node;
        private readonly List<List<Tweener>> steps = new();
        private bool parallel, defaultParallel, running = true, started;
        private int index;
        private double time;

        internal Tween(Node node)
        {
            this.node = node;
            node.Tree.Tweens.Add(this);
        }

        public Tween Parallel()
        {
            parallel = true;
            return this;
        }

        public Tween Chain()
        {
            parallel = false;
            return this;
        }

        public Tween SetParallel(bool parallel = true)
        {
            defaultParallel = this.parallel = parallel;
            return this;
        }

        private T Append<T>(T tweener) where T : Tweener
        {
            if (!parallel || steps.Count == 0)
                steps.Add(new List<Tweener>());
            steps[^1].Add(tweener);
            parallel = defaultParallel;
            return tweener;
        }

        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
            Append(new PropertyTweener(@object, property.Path, finalVal.Obj, duration));

        public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener { Duration = time });

        public void Kill() => running = false;
        public bool IsRunning() => running;
        public bool IsValid() => running && !node.freed;

        internal void Step(double delta)
        {
            if (steps.Count == 0 && IsValid())
            {
                Console.Error.WriteLine("ERROR: Tween started with no Tweeners.");
                running = false;
            }
            while (IsValid())
            {
                if (index == steps.Count)
                {
                    running = false;
                    Finished?.Invoke();
                    return;
                }
                if (!started)
                {
                    started = true;
                    time = 0;
                    steps[index].ForEach(t => t.Start());
                }
                time += delta;
                foreach (Tweener tweener in steps[index])
                    tweener.Apply(time);
                double end = steps[index].Max(t => t.Duration);
                if (time < end - Tweener.Epsilon)
                    return;
                delta = Math.Max(0, time - end);
                index++;
                started = false;
            }
        }
    }

    public class Tweener : GodotObject
    {
        internal const double Epsilon = 1e-6;
        public event Action Finished;
        internal double Duration;
        private bool done;

        internal virtual void Start() { }
        protected virtual void Set(double weight) { }

        internal void Apply(double time)
        {
            if (done)
                return;
            bool end = time >= Duration - Epsilon;
            Set(end ? 1 : time / Duration);
            if (end)
            {
                done = true;
                Finished?.Invoke();
            }
        }
    }

    public class IntervalTweener : Tweener { }

    /// <summary>Tweens "prop" or "prop:sub" (a property, then a member of its value) of any object.</summary>
    public class PropertyTweener : Tweener
    {
        private readonly GodotObject target;
        private readonly string[] path;
        private readonly object final;
        private object start;

        internal PropertyTweener(GodotObject target, string property, object final, double duration)
        {
            this.target = target;
            path = property.Split(':');
            this.final = final;
            Duration = duration;
        }

        /// <summary>
        /// Only the first letter is raised, so a snake_case name such as global_position, which
        /// Godot's TweenProperty accepts, finds no property here.
        /// </summary>
        private System.Reflection.PropertyInfo Member(object obj, string name) =>
            obj.GetType().GetProperty(char.ToUpper(name[0]) + name[1..]);

        private object Value
        {
            get
            {
                object value = Member(target, path[0]).GetValue(target);
                return path.Length > 1 ? Member(value, path[1]).GetValue(value) : value;
            }
            set
            {
                if (path.Length > 1)
                {
                    object whole = Member(target, path[0]).GetValue(target);
                    Member(whole, path[1]).SetValue(whole, value);
                    value = whole;
                }
                Member(target, path[0]).SetValue(target, value);
            }
        }

        internal override void Start() => start = Value;

        protected override void Set(double weight)
        {
            if (start is Vector3 from)
                Value = weight == 1 ? final : from + ((Vector3)final - from) * (float)weight;
            else
            {
                double a = Convert.ToDouble(start), b = Convert.ToDouble(final);
                Value = Convert.ChangeType(weight == 1 ? b : a + (b - a) * weight, start.GetType());
            }
        }

        public PropertyTweener SetEase(Tween.EaseType ease) => this;
        public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
    }

    public class Resource : GodotObject
    {
        public string ResourcePath { get; set; }
    }

    public class AudioStream : Resource { }

    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);

        /// <summary>Loads "res://" paths from the Godot project's root, the folder that holds project.godot.</summary>
        public static T Load<T>(string path) where T : class
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "project.godot")))
                dir = dir.Parent;
            if (dir == null || !File.Exists(Path.Combine(dir.FullName, path["res://".Length..])))
            {
                Console.Error.WriteLine($"ERROR: Cannot open file '{path}'.");
                return null;
            }
            // Returns an empty T carrying only the path, where Godot would load the file's
            // content.
            var resource = (Resource)Activator.CreateInstance(typeof(T));
            resource.ResourcePath = path;
            return resource as T;
        }
    }
}
