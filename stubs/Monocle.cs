// Stand-in for the host's engine (Monocle). Nothing is drawn: what would be is recorded in Engine.Drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Engine
{
    private static Scene scene;
    // A scene that is replaced ends at once.
    public static Scene Scene { get => scene; set { if (scene != value) scene?.End(); scene = value; } }
    public static float DeltaTime => RawDeltaTime * TimeRate;
    /// <summary>
    /// Fixed at one sixtieth of a second here; Monocle takes it from the elapsed game time of each
    /// frame.
    /// </summary>
    public static float RawDeltaTime => 1f / 60f;
    public static float TimeRate = 1f;
    public static readonly List<(string What, Vector2 Where, Color Color)> Drawn = new();
    public static void Update() => Scene?.Update();
}

public class Scene
{
    public readonly List<Entity> Entities = new();
    public Tracker Tracker { get; }
    public float TimeActive;

    public Scene() => Tracker = new Tracker(this);

    /// <summary>
    /// The entity joins and gets Added at once; Monocle queues it and adds it at the scene's next
    /// list update, as it does removals.
    /// </summary>
    public void Add(Entity entity)
    {
        Entities.Add(entity);
        entity.Added(this);
    }

    public void Remove(Entity entity)
    {
        if (Entities.Remove(entity))
            entity.Scene = null;
    }

    public bool OnInterval(float interval) =>
        (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);

    public virtual void Update()
    {
        TimeActive += Engine.DeltaTime;
        foreach (Entity entity in Entities.ToArray())
            if (entity.Scene == this && entity.Active && UpdatesNow(entity))
                entity.Update();
    }

    protected virtual bool UpdatesNow(Entity entity) => true;

    public void End()
    {
        foreach (Entity entity in Entities.ToArray())
            entity.SceneEnd(this);
    }

    public virtual void Render()
    {
        foreach (Entity entity in Entities.OrderByDescending(e => e.Depth).ToArray())
            if (entity.Visible)
                entity.Render();
    }
}

public class Tracker
{
    private readonly Scene scene;
    public Tracker(Scene scene) => this.scene = scene;
    /// <summary>
    /// Scans all entities of any type here; Monocle's Tracker answers only for types marked Tracked
    /// and throws for others.
    /// </summary>
    public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    public int CountEntities<T>() where T : Entity => scene.Entities.OfType<T>().Count();
}

[AttributeUsage(AttributeTargets.Class)]
public class TrackedAttribute : Attribute
{
    public TrackedAttribute(bool inherited = false) { }
}

public class Entity
{
    public Vector2 Position;
    public int Depth;
    public int Tag;
    public bool Active = true, Visible = true, Collidable = true;
    public Collider Collider;
    public Scene Scene { get; internal set; }
    private readonly List<Component> components = new();

    public Entity() { }
    public Entity(Vector2 position) => Position = position;

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }

    public void AddTag(int tag) => Tag |= tag;
    public bool TagCheck(int tag) => (Tag & tag) != 0;

    public void Add(Component component)
    {
        components.Add(component);
        component.Entity = this;
    }

    public void Remove(Component component)
    {
        if (component != null && components.Remove(component))
            component.Entity = null;
    }

    public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    public T SceneAs<T>() where T : Scene => Scene as T;
    public void RemoveSelf() => Scene?.Remove(this);

    public virtual void Added(Scene scene) => Scene = scene;
    public virtual void SceneEnd(Scene scene) { }

    public virtual void Update()
    {
        foreach (Component component in components.ToArray())
            if (component.Entity == this && component.Active)
                component.Update();
    }

    public virtual void Render()
    {
        foreach (Component component in components.ToArray())
            if (component.Visible)
                component.Render();
    }

    // Only the other entity's Collidable counts.
    public bool CollideCheck(Entity other, Vector2 at) =>
        other != this && other.Collidable && Collider != null && other.Collider != null
        && Collider.Overlaps(at, other.Collider, other.Position);

    public bool CollideCheck(Entity other) => CollideCheck(other, Position);

    public bool CollideCheck<T>(Vector2 at) where T : Entity =>
        Scene != null && Scene.Entities.OfType<T>().Any(e => CollideCheck(e, at));

    public bool CollideCheck<T>() where T : Entity => CollideCheck<T>(Position);
}

public class Component
{
    public Entity Entity { get; internal set; }
    public bool Active = true, Visible = true;
    public virtual void Update() { }
    public virtual void Render() { }
    public void RemoveSelf() => Entity?.Remove(this);
}

public abstract class Collider
{
    public Vector2 Position;
    public abstract float Width { get; }
    public abstract float Height { get; }
    public Vector2 HalfSize => new(Width / 2f, Height / 2f);

    // Boxes, circles, and a circle against the point of a box nearest to its centre.
    public bool Overlaps(Vector2 at, Collider other, Vector2 otherAt)
    {
        if (this is Circle a && other is Circle b)
            return Vector2.Distance(at + a.Position, otherAt + b.Position) < a.Radius + b.Radius;
        if (this is Circle || other is Circle)
        {
            (Circle circle, Vector2 centre, Hitbox box, Vector2 boxAt) = this is Circle c
                ? (c, at + c.Position, (Hitbox)other, otherAt)
                : ((Circle)other, otherAt + other.Position, (Hitbox)this, at);
            Vector2 min = boxAt + box.Position;
            return Vector2.Distance(centre, Vector2.Clamp(centre, min, min + new Vector2(box.Width, box.Height))) < circle.Radius;
        }
        Vector2 p = at + Position, q = otherAt + other.Position;
        return p.X < q.X + other.Width && q.X < p.X + Width && p.Y < q.Y + other.Height && q.Y < p.Y + Height;
    }
}

public class Hitbox : Collider
{
    private readonly float width, height;
    public Hitbox(float width, float height, float x = 0f, float y = 0f) => (this.width, this.height, Position) = (width, height, new Vector2(x, y));
    public override float Width => width;
    public override float Height => height;
}

public class Circle : Collider
{
    public readonly float Radius;
    public Circle(float radius, float x = 0f, float y = 0f) => (Radius, Position) = (radius, new Vector2(x, y));
    public override float Width => Radius * 2f;
    public override float Height => Radius * 2f;
}

public static class Calc
{
    public static float Approach(float value, float target, float step) =>
        value < target ? Math.Min(value + step, target) : Math.Max(value - step, target);

    public static Vector2 Round(Vector2 value) => new((float)Math.Round(value.X), (float)Math.Round(value.Y));
}

public static class Ease
{
    public delegate float Easer(float t);
    public static readonly Easer Linear = t => t;
    public static readonly Easer CubeOut = t => 1f - (1f - t) * (1f - t) * (1f - t);
}

/// <summary>Runs once from 0 to 1 over its duration; a Oneshot or YoyoOneshot tween then removes itself.</summary>
public class Tween : Component
{
    /// <summary>
    /// YoyoOneshot only runs forward here; in Monocle it goes back to 0 before removing itself.
    /// </summary>
    public enum TweenMode { Persist, Oneshot, YoyoOneshot }

    public Action<Tween> OnUpdate;
    public float Percent, Eased;
    private TweenMode mode;
    private Ease.Easer easer;
    private float duration;

    public static Tween Create(TweenMode mode, Ease.Easer easer, float duration, bool start = false)
    {
        Tween tween = new() { mode = mode, easer = easer, duration = duration, Active = false };
        if (start)
            tween.Start();
        return tween;
    }

    public void Start() => (Percent, Eased, Active) = (0f, 0f, true);

    public override void Update()
    {
        Percent = duration <= 0f ? 1f : Math.Min(1f, Percent + Engine.DeltaTime / duration);
        Eased = easer(Percent);
        OnUpdate?.Invoke(this);
        if (Percent < 1f)
            return;
        Active = false;
        if (mode is TweenMode.Oneshot or TweenMode.YoyoOneshot)
            RemoveSelf();
    }
}

/// <summary>Hands a decaying sine to its callback for its duration once started.</summary>
public class Wiggler : Component
{
    private float duration, frequency, timer;
    private Action<float> onChange;

    public static Wiggler Create(float duration, float frequency, Action<float> onChange) =>
        new() { duration = duration, frequency = frequency, onChange = onChange, Active = false };

    public void Start() => (timer, Active) = (0f, true);

    public override void Update()
    {
        timer = Math.Min(duration, timer + Engine.DeltaTime);
        onChange((float)Math.Sin(timer * frequency * MathHelper.TwoPi) * (1f - timer / duration));
        Active = timer < duration;
    }
}

/// <summary>Steps its routine once a frame and removes itself when the routine ends.</summary>
public class Coroutine : Component
{
    private readonly IEnumerator routine;
    public Coroutine(IEnumerator routine) => this.routine = routine;

    /// <summary>
    /// Each step is one frame whatever is yielded; Monocle's Coroutine waits the seconds of a
    /// yielded float and runs a yielded IEnumerator to its end first.
    /// </summary>
    public override void Update()
    {
        if (!routine.MoveNext())
            RemoveSelf();
    }
}

public class MTexture
{
    public readonly string Path;
    public MTexture(string path) => Path = path;

    public void Draw(Vector2 position, Vector2 origin, Color color) => Engine.Drawn.Add((Path, position, color));
}

/// <summary>The textures under one folder, by their path without ".png".</summary>
public class Atlas
{
    private readonly string folder;
    public Atlas(string folder) => this.folder = folder;

    public MTexture this[string path] =>
        File.Exists(System.IO.Path.Combine(folder, path + ".png")) ? new MTexture(path)
        : throw new FileNotFoundException("No texture " + path + " in " + folder);
}

/// <summary>Sprites as a Sprites.xml defines them: each element a sprite, its Loop and Anim children its animations.</summary>
public class SpriteBank
{
    private readonly Atlas atlas;
    private readonly XElement root;

    public SpriteBank(Atlas atlas, string xmlPath)
    {
        this.atlas = atlas;
        root = XDocument.Load(xmlPath).Root;
    }

    public Sprite Create(string id)
    {
        XElement xml = root.Element(id) ?? throw new ArgumentException("No sprite " + id + " in Sprites.xml");
        Sprite sprite = new();
        foreach (XElement anim in xml.Elements())
        {
            string[] range = ((string)anim.Attribute("frames") ?? "0").Split('-');
            int first = int.Parse(range[0]), last = int.Parse(range[^1]);
            var frames = Enumerable.Range(first, last - first + 1)
                .Select(i => atlas[(string)xml.Attribute("path") + (string)anim.Attribute("path") + i.ToString("00")]).ToArray();
            sprite.Animations[(string)anim.Attribute("id")] = (frames, (float)anim.Attribute("delay"), anim.Name.LocalName == "Loop");
        }
        sprite.Play((string)xml.Attribute("start"));
        return sprite;
    }
}

public class Sprite : Component
{
    public readonly Dictionary<string, (MTexture[] Frames, float Delay, bool Loop)> Animations = new();
    public Color Color = Color.White;
    public Vector2 Scale = Vector2.One;
    public Action<string> OnFrameChange;
    public bool Animating { get; private set; }
    private string current;
    private int frame;
    private float timer;

    /// <summary>
    /// Always restarts; Monocle's Play keeps an animation already playing under the same id running
    /// unless asked to restart.
    /// </summary>
    public void Play(string id)
    {
        if (!Animations.ContainsKey(id))
            throw new ArgumentException("No animation " + id);
        (current, frame, timer, Animating) = (id, 0, 0f, true);
    }

    public override void Update()
    {
        if (!Animating)
            return;
        var anim = Animations[current];
        for (timer += Engine.DeltaTime; Animating && timer >= anim.Delay; timer -= anim.Delay)
        {
            if (frame + 1 < anim.Frames.Length || anim.Loop)
            {
                frame = (frame + 1) % anim.Frames.Length;
                OnFrameChange?.Invoke(current);
            }
            else
                Animating = false;
        }
    }

    /// <summary>
    /// Draws at the entity's position only; Monocle's Sprite also applies its own position, origin,
    /// scale and rotation, so Scale is ignored here.
    /// </summary>
    public override void Render() => Animations[current].Frames[frame].Draw(Entity.Position, Vector2.Zero, Color);
}
