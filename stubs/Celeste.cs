// Stand-in for the host game (Celeste): rooms, the player and what the mod uses. Sound lands in Audio.Played.
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public static class Tags
{
    public const int HUD = 1, Global = 2, PauseUpdate = 4, TransitionUpdate = 8;
}

public record struct EntityID(string Level, int ID);

public class EntityData
{
    public string Name;
    public int ID;
    public Vector2 Position;
    public int Width, Height;
    public Dictionary<string, object> Values = new();

    public bool Bool(string key, bool defaultValue = false) =>
        Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value) : defaultValue;

    public int Int(string key, int defaultValue = 0) =>
        Values.TryGetValue(key, out object value) ? Convert.ToInt32(value) : defaultValue;
}

public class LevelData
{
    public string Name;
    public Vector2 Spawn;
    public List<EntityData> Entities = new();
}

public class MapData
{
    public List<LevelData> Levels = new();
}

public class Session
{
    public MapData Map;
    public string Level;
    public HashSet<EntityID> DoNotLoad = new();
    public HashSet<EntityID> Strawberries = new();

    public Session(MapData map) => (Map, Level) = (map, map.Levels[0].Name);

    public LevelData LevelData => Map.Levels.First(room => room.Name == Level);

    // The stand-in keeps no dash count.
    public void UpdateLevelStartDashes() { }
}

public class Level : Scene
{
    public Session Session;
    public bool Paused, Completed;
    public DisplacementRenderer Displacement = new();

    public Level(Session session) => Session = session;

    public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
        On.Celeste.Level.Run(this, playerIntro, isFromLoader, (self, intro, fromLoader) => self.LoadRoom(intro));

    private void LoadRoom(Player.IntroTypes playerIntro)
    {
        LevelData room = Session.LevelData;
        foreach (EntityData data in room.Entities)
            if (!Session.DoNotLoad.Contains(new EntityID(room.Name, data.ID)) && Loader.CreateEntity(data, room.Name) is Entity entity)
                Add(entity);
        if (playerIntro != Player.IntroTypes.Transition)
            Add(new Player(room.Spawn) { JustRespawned = playerIntro == Player.IntroTypes.Respawn });
    }

    /// <summary>Goes to another room, keeping the Global entities, the player and what follows it.</summary>
    public void TransitionTo(string room)
    {
        Player player = Tracker.GetEntity<Player>();
        var kept = player?.Leader.Followers.Select(f => f.Entity).Append(player).ToHashSet() ?? new HashSet<Entity>();
        RemoveAllBut(e => e.TagCheck(Tags.Global) || kept.Contains(e));
        Session.Level = room;
        LoadLevel(Player.IntroTypes.Transition);
    }

    /// <summary>Loads the room again after a death, keeping only the Global entities.</summary>
    public void Reload()
    {
        RemoveAllBut(e => e.TagCheck(Tags.Global));
        LoadLevel(Player.IntroTypes.Respawn);
    }

    private void RemoveAllBut(Func<Entity, bool> keep)
    {
        foreach (Entity entity in Entities.Where(e => !keep(e)).ToArray())
            Remove(entity);
    }

    protected override bool UpdatesNow(Entity entity) => !Paused || entity.TagCheck(Tags.PauseUpdate);
}

/// <summary>Leaves the level; a golden berry restart starts the chapter again from its first room.</summary>
public class LevelExit : Scene
{
    public enum Mode { GoldenBerryRestart }

    public readonly Mode ExitMode;
    private readonly Session session;

    public LevelExit(Mode mode, Session session) => (ExitMode, this.session) = (mode, session);

    public override void Update()
    {
        Level level = new(new Session(session.Map));
        Engine.Scene = level;
        level.LoadLevel(Player.IntroTypes.Respawn, true);
    }
}

public class DisplacementRenderer
{
    public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha) =>
        Engine.Drawn.Add(("burst", position, Color.White * alpha));
}

public static class TrailManager
{
    public static void Add(Entity entity, Color color, float duration) => Engine.Drawn.Add(("trail", entity.Position, color));
}

public static class ActiveFont
{
    /// <summary>
    /// Every character counts 20 pixels wide and each text 60 high in this stub; the game's
    /// ActiveFont measures the loaded font's glyphs.
    /// </summary>
    public static Vector2 Measure(string text) => new(text.Length * 20f, 60f);

    public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
        Engine.Drawn.Add(("\"" + text + "\"", position, color));
}

public static class GFX
{
    public static Atlas Game;
    public static SpriteBank SpriteBank;
}

public static class Audio
{
    public static readonly List<EventInstance> Played = new();

    public static EventInstance Play(string path) => Play(path, Vector2.Zero);

    public static EventInstance Play(string path, string param, float value) => Play(path, Vector2.Zero, param, value);

    public static EventInstance Play(string path, Vector2 position, string param = null, float value = 0f, string param2 = null, float value2 = 0f)
    {
        EventInstance instance = new(path);
        SetParameter(instance, param, value);
        SetParameter(instance, param2, value2);
        Played.Add(instance);
        return instance;
    }

    public static void Stop(EventInstance instance)
    {
        if (instance != null)
            instance.Stopped = true;
    }

    public static void SetParameter(EventInstance instance, string param, float value)
    {
        if (instance != null && param != null)
            instance.setParameterValue(param, value);
    }
}

public class SaveData
{
    public static SaveData Instance = new();
    public Assists Assists;
    public HashSet<EntityID> Strawberries = new();

    public bool CheckStrawberry(EntityID id) => Strawberries.Contains(id);
    public void AddStrawberry(EntityID id, bool golden) => Strawberries.Add(id);
}

public struct Assists
{
    public bool Invincible;
}

public class StateMachine
{
    public int State;
}

public class Player : Entity
{
    public enum IntroTypes { Transition, Respawn }

    public Leader Leader = new();
    public StateMachine StateMachine = new();
    public bool Dead, JustRespawned, StrawberriesBlocked, InControl = true;
    public int StrawberryCollectIndex;
    public float StrawberryCollectResetTimer;
    private readonly HashSet<Trigger> inside = new();

    public Player(Vector2 position) : base(position)
    {
        Collider = new Hitbox(8f, 11f, -4f, -11f);
        Add(Leader);
    }

    public override void Added(Scene scene) =>
        On.Celeste.Player.RunAdded(this, scene, (self, s) => self.BaseAdded(s));

    private void BaseAdded(Scene scene) => base.Added(scene);

    public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
        On.Celeste.Player.RunDie(this, direction, evenIfInvincible, registerDeathInStats, (self, dir, even, _) => self.OrigDie(dir, even));

    private PlayerDeadBody OrigDie(Vector2 direction, bool evenIfInvincible)
    {
        if (Dead || (!evenIfInvincible && SaveData.Instance.Assists.Invincible) || StateMachine.State == 18)
            return null;
        Dead = true;
        foreach (Follower follower in Leader.Followers.ToArray())
            Leader.LoseFollower(follower);
        PlayerDeadBody body = new(this, direction);
        Scene.Add(body);
        RemoveSelf();
        return body;
    }

    // One pixel at a time, stopping at a collidable Solid.
    public bool MoveH(float amount) => Move(new Vector2(Math.Sign(amount), 0f), Math.Abs(amount));

    public bool MoveV(float amount) => Move(new Vector2(0f, Math.Sign(amount)), Math.Abs(amount));

    /// <summary>
    /// Only whole pixels move here: (int)pixels drops the fraction, so MoveH(0.5f) moves nothing,
    /// while the game's Actor keeps the remainder and moves once it adds up to a pixel.
    /// </summary>
    private bool Move(Vector2 step, float pixels)
    {
        for (int i = 0; i < (int)pixels; i++)
        {
            if (CollideCheck<Solid>(Position + step))
                return true;
            Position += step;
            JustRespawned = false;
        }
        return false;
    }

    // Calls the PlayerCollider of each entity it overlaps and OnEnter of each Trigger it enters.
    public override void Update()
    {
        base.Update();
        foreach (Entity entity in Scene.Entities.ToArray())
        {
            if (Scene == null)
                return;
            bool overlaps = entity.Scene != null && CollideCheck(entity);
            if (overlaps)
                entity.Get<PlayerCollider>()?.OnCollide(this);
            if (entity is not Trigger trigger)
                continue;
            if (!overlaps)
                inside.Remove(trigger);
            else if (inside.Add(trigger))
                trigger.OnEnter(this);
        }
    }
}

/// <summary>After a short death time it runs its DeathAction, or else reloads the level.</summary>
public class PlayerDeadBody : Entity
{
    public const float DeathTime = 1f;
    public Action DeathAction;
    private float timer;

    public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position) { }

    public override void Update()
    {
        base.Update();
        timer += Engine.DeltaTime;
        if (timer < DeathTime)
            return;
        RemoveSelf();
        if (DeathAction != null)
            DeathAction();
        else
            (Engine.Scene as Level)?.Reload();
    }
}

/// <summary>Its followers trail behind it, 12 pixels apart.</summary>
public class Leader : Component
{
    public List<Follower> Followers = new();

    public void GainFollower(Follower follower)
    {
        follower.Leader?.LoseFollower(follower);
        Followers.Add(follower);
        follower.Leader = this;
        follower.DelayTimer = follower.FollowDelay;
    }

    public void LoseFollower(Follower follower)
    {
        if (Followers.Remove(follower))
            follower.Leader = null;
    }

    /// <summary>
    /// Followers are set straight above the leader, 12, 24 and so on pixels up; the game's Leader
    /// moves them along its past positions instead.
    /// </summary>
    public override void Update()
    {
        for (int i = 0; i < Followers.Count; i++)
        {
            Follower follower = Followers[i];
            follower.DelayTimer = Math.Max(0f, follower.DelayTimer - Engine.DeltaTime);
            follower.Entity.Position = Entity.Position - new Vector2(0f, 12f * (i + 1));
        }
    }
}

public class Follower : Component
{
    public Leader Leader;
    public float FollowDelay, DelayTimer;
    /// <summary>
    /// The ID is dropped in this stub; the game's Follower keeps it as ParentEntityID.
    /// </summary>
    public Follower(EntityID entityID) { }
}

public class PlayerCollider : Component
{
    public readonly Action<Player> OnCollide;
    public PlayerCollider(Action<Player> onCollide) => OnCollide = onCollide;
}

public class Solid : Entity
{
    public Solid(Vector2 position, float width, float height, bool safe) : base(position) => Collider = new Hitbox(width, height);
}

public class Trigger : Entity
{
    public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);

    public virtual void OnEnter(Player player) { }
}

public class FakeWall : Entity { }

// Light and mirrors are not rendered here: these do nothing.
public class LightOcclude : Component
{
    public LightOcclude(float alpha) { }
}

public class MirrorSurface : Component { }

public class MirrorReflection : Component { }

public class VertexLight : Component
{
    public VertexLight(Color color, float alpha, int startFade, int endFade) { }

    public Tween CreatePulseTween() => Tween.Create(Tween.TweenMode.Persist, Ease.CubeOut, 0.5f);
}
