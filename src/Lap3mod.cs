/*
 * Adds a chaser that waits out a spawn delay, then flies at a steady speed toward the player and
 * kills on contact. It also adds a berry that switches blocks on and off, and a pair of triggers.
 * Module hooks create the chaser when a level is loaded and reset it on later room loads. They
 * also carry a held berry across a death: the Die hook records it, and it is re-attached or
 * recreated when the player is added again. Each frame the chaser writes the static berryflag from
 * the player's followers, and every PizzaBlock reads it to decide whether it is solid. Triggers
 * push new chaser settings, which then replace the values otherwise copied each frame from the mod
 * settings.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using FMOD.Studio;
using System.Linq;
using System;

namespace Celeste.Mod.Lap3mod;

public class Lap3modModule : EverestModule
{
/// <summary>
/// Set in the constructor, and Settings and Session are cast through it, so both are usable only
/// after the module is constructed.
/// </summary>
public static Lap3modModule Instance { get; private set; }

public override Type SettingsType => typeof(Lap3modModuleSettings);
public static Lap3modModuleSettings Settings => (Lap3modModuleSettings) Instance._Settings;

public override Type SessionType => typeof(Lap3modModuleSession);
public static Lap3modModuleSession Session => (Lap3modModuleSession) Instance._Session;

/// <summary>
/// The berry the player carried at a death that actually happens. onPlayerDie sets it, and
/// playerAdded uses it and clears it on the next add.
/// </summary>
private static PizzaBerry PBerry;
/// <summary>
/// True while the living player leads a PizzaBerry. It is written only by PizzaFace.Update, so it
/// changes only while a chaser exists and the player is alive.
/// </summary>
private static bool berryflag;

public Lap3modModule()
{
    Instance = this;
    Logger.SetLogLevel(nameof(Lap3modModule), LogLevel.Verbose);
}

/// <summary>
/// Unload removes the same three hooks, so each handler stays attached at most once.
/// </summary>
public override void Load()
{
    On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
    On.Celeste.Player.Die += onPlayerDie;
    On.Celeste.Player.Added += playerAdded;
}

public override void Unload()
{
    On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
    On.Celeste.Player.Die -= onPlayerDie;
    On.Celeste.Player.Added -= playerAdded;
}

/// <summary>
/// Runs the original load first so the room's entities exist. A load from the loader that is not a
/// transition adds a fresh chaser. Every other load reuses the tracked one through resetpos,
/// because the chaser is Global and outlives room loads.
/// </summary>
private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
    orig(level, playerIntro, isFromLoader);
    if (playerIntro != Player.IntroTypes.Transition && isFromLoader) {
        level.Add(new PizzaFace(Vector2.Zero, level));
    }
    else {
        level.Tracker.GetEntity<PizzaFace>()?.resetpos();
    }
}

private static PlayerDeadBody onPlayerDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
    // Records the berry only when this call would kill: the player is not already dead, the
    // invincibility assist is off or evenIfInvincible is set, and the player is not in state 18.
    // The lookup runs before orig, while the followers are still attached.
    if (!self.Dead && (evenIfInvincible || !SaveData.Instance.Assists.Invincible) && self.StateMachine.State != 18) {
        if (self.Leader.Followers.Any(follower => follower.Entity is PizzaBerry)) {
            PBerry = self.Leader.Followers.Find(follower => follower.Entity is PizzaBerry).Entity as PizzaBerry;
        }
    }
    return orig(self, direction, evenIfInvincible, registerDeathInStats);
}

/// <summary>
/// If the reloaded room already holds a PizzaBerry, that one joins the player. Otherwise a copy of
/// the remembered berry is built 10 px above the player.
/// </summary>
private static void playerAdded(On.Celeste.Player.orig_Added orig, Player self, Scene scene) {
    orig(self, scene);
    if (PBerry != null) {
        if (scene.Tracker.CountEntities<PizzaBerry>() > 0) {
            PBerry = scene.Tracker.GetEntity<PizzaBerry>();
            self.Leader.GainFollower(PBerry.Follower);
        }
        else {
            // Data is the berry's EntityData. Its position is swapped to the spawn point only for
            // the constructor, which gets a zero offset and so uses Data.Position as is. It is
            // then restored, so later loads of the room still place the berry at its map position.
            Vector2 pos = PBerry.Data.Position;
            PBerry.Data.Position = self.Position + new Vector2(0f, -10f);
            PizzaBerry berry = new PizzaBerry(PBerry.Data, Vector2.Zero, PBerry.ID);
            PBerry.Data.Position = pos;
            scene.Add(berry);
            self.Leader.GainFollower(berry.Follower);
        }
        // Cleared so each death restores the berry once.
        PBerry = null;
    }
}

/// <summary>
/// Solid drawn as 8 px tiles whose collision follows berryflag XOR invert. Without invert it is
/// solid only while a berry is carried; with invert, only while none is.
/// </summary>
[CustomEntity("pizzaBlock")]
private class PizzaBlock : Solid
{
    private MTexture block;
    private EntityData d;

    public PizzaBlock(Vector2 position, float width, float height)
    : base(position, width, height, false) {
        block = GFX.Game["foxes_best/Lap3Mod/objects/pizzablock"];
        base.Depth = -10000;
        base.Add(new LightOcclude(1f));
        base.Add(new MirrorSurface());
    }

    public PizzaBlock(EntityData data, Vector2 offset)
    : this(data.Position + offset, data.Width, data.Height) {
        d = data;
        // Also set in the constructor, so the block has the right state before its first Update.
        Collidable = berryflag ^ d.Bool("invert");
    }

    public override void Render()
    {
        // A 24x16 block gives 3 columns and 2 rows. Sizes that are not multiples of 8 round up
        // because the int index is compared to a float: a width of 20 gives 2.5, so i runs 0, 1,
        // 2.
        float columns = base.Collider.Width / 8f;
        float rows = base.Collider.Height / 8f;
        for (int i = 0; i < columns; i++) {
            for (int j = 0; j < rows; j++) {
                // Passable blocks are drawn at quarter alpha.
                float s = 0.25f;
                if (Collidable) {
                    s = 1f;
                }
                block.Draw(Position + new Vector2(i * 8, j * 8), Vector2.Zero, Color.White * s);
            }
        }
        base.Render();
    }
    
    public override void Update() {
        // Re-evaluated every frame, so the block switches as soon as the berry is gained or lost.
        Collidable = berryflag ^ d.Bool("invert");
    }
}

/// <summary>
/// Follower berry picked up on touch. It is banked only once it is first in the follower line and
/// either the level is complete or the player overlaps a pizzaBerryCollectTrigger. It is Tracked so
/// the module can find it in a reloaded room.
/// </summary>
[CustomEntity("pizzaBerry")]
[Tracked(false)]
private class PizzaBerry : Entity, IStrawberry {
    public EntityData Data;
    public EntityID ID;
    private bool collected;
    public Follower Follower;
    public bool ReturnHomeWhenLost;
    private Sprite sprite;
    private bool isGhostBerry;
    private Vector2 start;
    private VertexLight light;
    private Tween lightTween;
    private Wiggler wiggler;
    private int frames;

    public PizzaBerry(EntityData data, Vector2 offset, EntityID gid) {
        collected = false;
        Data = data;
        ReturnHomeWhenLost = true;
        ID = gid;
        Position = start = offset + data.Position;
        base.Depth = -100;
        base.Collider = new Hitbox(14f, 14f, -7f, -7f);
        base.Add(new PlayerCollider(OnPlayer));
        base.Add(new MirrorReflection());
        base.Add(Follower = new Follower(ID));
        Follower.FollowDelay = 0.3f;
        // A berry whose ID is already saved uses the ghost sprite and touch sound.
        isGhostBerry = SaveData.Instance.CheckStrawberry(ID);
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        if (isGhostBerry) {
            sprite = GFX.SpriteBank.Create("ghostpizzaberry");
        }
        else {
            sprite = GFX.SpriteBank.Create("pizzaberry");
        }
        // On pickup the sprite's scale wobbles up to 1.35 over 0.4 s.
        Add(wiggler = Wiggler.Create(0.4f, 4f, delegate (float v) {
            sprite.Scale = Vector2.One * (1f + v * 0.35f);
        }));
        Add(light = new VertexLight(Color.White, 1f, 16, 24));
        light.Visible = true;
        Add(lightTween = light.CreatePulseTween());
        base.Add(sprite);
        sprite.OnFrameChange = OnAnimate;
    }

    /// <summary>
    /// Counts sprite frame changes. Every 30th change plays the pulse sound, restarts the light
    /// pulse and adds a displacement burst. While uncollected and overlapping a Solid or FakeWall,
    /// the burst alpha is 0.1 instead of 0.2.
    /// </summary>
    public void OnAnimate(string s) {
        frames++;
        if (frames == 30) {
            frames = 0;
            lightTween.Start();

            if (!collected && (CollideCheck<FakeWall>() || CollideCheck<Solid>())) {
                Audio.Play("event:/game/general/strawberry_pulse", Position);
                SceneAs<Level>().Displacement.AddBurst(Position, 0.6f, 4f, 28f, 0.1f);
            }
            else {
                Audio.Play("event:/game/general/strawberry_pulse", Position);
                SceneAs<Level>().Displacement.AddBurst(Position, 0.6f, 4f, 28f, 0.2f);
            }
        }
    }

    public void OnCollect() {
        if (collected) {
            return;
        }

        // Set before the leader check, so a berry with no leader is also marked collected here.
        collected = true;

        if (Follower.Leader != null) {
            var player = Follower.Leader.Entity as Player;
            player.StrawberryCollectIndex++;
            player.StrawberryCollectResetTimer = 2.5f;
            Follower.Leader.LoseFollower(Follower);
            SaveData.Instance.AddStrawberry(ID, false);

            Session session = (Scene as Level).Session;
            // DoNotLoad stops the room from spawning this berry again. Strawberries records it for
            // the session.
            session.DoNotLoad.Add(ID);
            session.Strawberries.Add(ID);
            session.UpdateLevelStartDashes();

            Add(new Coroutine(CollectRoutine()));
        }
    }

    public void OnPlayer(Player player) {
        // Only a free, uncollected berry attaches. The depth jump draws it in front while it
        // follows.
        if (Follower.Leader == null && !collected) {
            ReturnHomeWhenLost = true;
            Audio.Play(isGhostBerry ? "event:/game/general/strawberry_blue_touch" : "event:/game/general/strawberry_touch", Position);
            player.Leader.GainFollower(Follower);
            base.Depth = -1000000;
            wiggler.Start();
        }
    }

    private IEnumerator CollectRoutine() {
        // TransitionUpdate keeps the collect animation running through a room transition. The
        // entity removes itself when the animation stops.
        base.Tag = Tags.TransitionUpdate;
        base.Depth = -2000010;
        Audio.Play("event:/game/general/strawberry_get", Position, "colour", 0f, "count", 0f);
        sprite.Play("collect");
        while (sprite.Animating) {
            yield return null;
        }
        RemoveSelf();
    }

    public override void Update() {
        if (!collected) {
            // The follow delay and the first-in-line check bank carried berries one at a time,
            // front of the line first.
            if (Follower.Leader != null && Follower.DelayTimer <= 0f && StrawberryRegistry.IsFirstStrawberry(this)) {
                Player player = Follower.Leader.Entity as Player;
                if (player != null && player.Scene != null && !player.StrawberriesBlocked && ((Scene as Level).Completed || player.CollideCheck<pizzaBerryCollectTrigger>())) {
                    OnCollect();
                }
            }
        }
        base.Update();
    }
}


//This block manages displaying the pizzaface settings that are changed.
private class PizzaSettingDisplay : Entity {
    private float timer;
    public float count;
    private string text;
    private float lerp;
    private float width;
    private Level level;

    /// <summary>
    /// height is the row's HUD y. PauseUpdate keeps the slide animating while paused.
    /// </summary>
    public PizzaSettingDisplay(float height, Level lvl) {
        base.Y = height;
        base.Depth = -101;
        base.Tag = (Tags.HUD | Tags.Global | Tags.PauseUpdate);
        level = lvl;
    }

    public void UpdateCount(float value, string measure) {
        count = value;
        text = measure;
        // The text is measured at full size plus 40 px, then scaled by SettingScale/10 (0.7 at the
        // default 7).
        width = Lap3modModule.Settings.SettingScale / 10f * (ActiveFont.Measure(text + ": " + count) + new Vector2(40f, 0f)).X;
        if (Lap3modModule.Settings.SettingVisibility == Lap3modModuleSettings.ShowSettings.WhenUpdated) {
            // Only WhenUpdated starts the 3 s timer. OnlyPaused shows rows through the
            // level.Paused check in Update.
            timer = 3f;
        }
    }

    public override void Update() {
        base.Update();
        if ((timer > 0f || level.Paused) && Lap3modModule.Settings.SettingVisibility != Lap3modModuleSettings.ShowSettings.Hide) {
            // Slides in at 1.2 per second and out at 2 per second on RawDeltaTime, so it moves
            // during pause and ignores TimeRate.
            lerp = Calc.Approach(lerp, 1f, 1.2f * Engine.RawDeltaTime);
        }
        else {
            lerp = Calc.Approach(lerp, 0f, 2f * Engine.RawDeltaTime);
        }
        if (timer > 0f) {
            timer -= Engine.RawDeltaTime;
        }
    }

    public void Hide() {
        timer = 0f;
    }

    public override void Render() {
        // As lerp goes 0 to 1 with a cubic ease-out, the row moves from the screen edge at x=1920
        // to 1920 - width. The text is drawn 25 px above the row's y.
        Vector2 position = Calc.Round(Vector2.Lerp(new Vector2(1920, base.Y), new Vector2(1920 - width, base.Y), Ease.CubeOut(lerp)));
        ActiveFont.DrawOutline(text + ": " + count, new Vector2(position.X + 5f, base.Y - 25), Vector2.Zero, Vector2.One * (Lap3modModule.Settings.SettingScale / 10f), Color.White, 2f, Color.Black);
    }
}


//This is the main class for pizzaface.
[Tracked(false)]
private class PizzaFace : Entity {
    /// <summary>
    /// Unrounded position; Position holds the same value rounded to whole pixels.
    /// </summary>
    private Vector2 pos;
    /// <summary>
    /// Frames left before the chaser moves after a reset. While above 0 the chaser cannot kill.
    /// </summary>
    private int chaseTimer;
    private Sprite mySprite;
    private Level level;
    private Dictionary<string, int> settings;
    private EventInstance rumble;
    private Tween ttrans;
    private bool enabled;
    /// <summary>
    /// While true, Update copies the mod settings every frame. A trigger sets it false for the rest
    /// of this chaser's life.
    /// </summary>
    private bool manual = true;
    private PlayerCollider coll;
    private Dictionary<string, PizzaSettingDisplay> display = new Dictionary<string, PizzaSettingDisplay>();
    /// <summary>
    /// Above 0 counts down frames, 0 means a reset is due, and -1 means chasing.
    /// </summary>
    private int spawnTimer = 60;
    private bool waitForPlayer = false;
    private bool caught = false;
    /// <summary>
    /// trans is the current alpha; ptrans is the alpha when the current fade began.
    /// </summary>
    private float trans = 1f;
    private float ptrans = 1f;
    /// <summary>
    /// Whether the chaser was within 24 px of its target on the last move.
    /// </summary>
    private bool inside = false;

    public PizzaFace(Vector2 position, Level l) : base(position) {
        level = l;
        // Global keeps this one chaser across room loads.
        base.AddTag(Tags.Global);
        Position = position;
        pos = position;
        Depth = -20000;
        mySprite = GFX.SpriteBank.Create("pizzaface");
        mySprite.Color = Color.White * 0f;
        base.Add(mySprite);
        coll = new PlayerCollider(Death);
        base.Add(coll);
        // Looping rumble starts silent; tweento raises its fade.
        rumble = Audio.Play("event:/miveTo/pizzaface_rumble", "fade", 0f);
        settings = new Dictionary<string, int> {
            { "Enabled", Lap3modModule.Settings.EnablePizzaFace ? 1 : 0 },
            { "Reset", Lap3modModule.Settings.GoldenDeath ? 1 : 0 },
            { "Speed", Lap3modModule.Settings.PizzaFaceSpeed },
            { "Delay", Lap3modModule.Settings.PizzaSpawnTime },
            { "Diameter", Lap3modModule.Settings.PizzaFaceHitbox }
        };
        float row = 0f;
        foreach (string key in settings.Keys) {
            // Rows are 60 px apart, scaled by SettingScale/10, starting at y=40. At scale 7 the
            // five rows sit at 40, 82, 124, 166 and 208.
            PizzaSettingDisplay pizzaSettingDisplay = new PizzaSettingDisplay(row * 60f * (Lap3modModule.Settings.SettingScale / 10f) + 40f, level);
            level.Add(pizzaSettingDisplay);
            display.Add(key, pizzaSettingDisplay);
            row += 1f;
        }
    }

    // The looping rumble ends with the level, so a fresh load's chaser does not add to it.
    public override void SceneEnd(Scene scene) {
        base.SceneEnd(scene);
        Audio.Stop(rumble);
    }

    public void Death(Player p) {
        // Kills only after chaseTimer has run out and while the player is in control. The death
        // direction points away from the chaser.
        if (chaseTimer == 0 && p.InControl) {
            caught = true;
            rumble.setParameterValue("fade", 0);
            mySprite.Color = Color.White;
            PlayerDeadBody death = p.Die(p.Position - pos);
            // With Reset on and a death that happened, the death action exits with
            // GoldenBerryRestart instead of the usual respawn.
            if (settings["Reset"] == 1 && death != null) {
                death.DeathAction = delegate {
                    Engine.Scene = new LevelExit(LevelExit.Mode.GoldenBerryRestart, level.Session);
                };
            }
        }
    }

    public float sigmoid(float x) {
        // Returns e^(-x/250): 1 at distance 0, about 0.37 at 250 px, falling toward 0.
        return (float) (1 / Math.Exp(x / 250)); 
    }

    public float interpolate(float a, float b, float n) {
        return (a + n * (b - a));
    }

    /// <summary>
    /// Advances one step toward the target. It also sets the rumble loudness from the distance and
    /// fades the sprite when crossing 24 px.
    /// </summary>
    public void tweento(Vector2 to) {
        Vector2 from = pos;
        Vector2 direction = to - from;
        if (!caught) {
            // At 250 px with RumbleVolume 10, fade is 0.37 * 10 / 10 = 0.37.
            rumble.setParameterValue("fade", sigmoid(direction.Length()) * Lap3modModule.Settings.RumbleVolume / 10);
        }
        // At 10 the chaser stays fully visible, so the fade logic is skipped.
        if (Lap3modModule.Settings.PizzaFaceCloseVisibility < 10) {
            if (direction.Length() <= 24f) {
                // A new tween starts only when crossing into the 24 px range. It starts from the
                // current alpha, so an interrupted fade does not jump. At setting 3 it aims for
                // 0.3 over 0.025 * 7 = 0.175 s.
                if (!inside) {
                    ptrans = trans;
                    if (Get<Tween>() != null) {
                        Remove(ttrans);
                    }
                    ttrans = Tween.Create(Tween.TweenMode.YoyoOneshot, Ease.Linear, 0.025f * (10 - Lap3modModule.Settings.PizzaFaceCloseVisibility), start: true);
                    ttrans.OnUpdate = delegate (Tween t) {
                        trans = interpolate(ptrans, 0.1f * Lap3modModule.Settings.PizzaFaceCloseVisibility, t.Eased);
                        mySprite.Color = Color.White * trans;
                    };
                    base.Add(ttrans);
                }
                inside = true;
            }
            else {
                if (inside) {
                    ptrans = trans;
                    if (Get<Tween>() != null) {
                        Remove(ttrans);
                    }
                    ttrans = Tween.Create(Tween.TweenMode.YoyoOneshot, Ease.Linear, 0.025f * (10 - Lap3modModule.Settings.PizzaFaceCloseVisibility), start: true);
                    ttrans.OnUpdate = delegate (Tween t) {
                        trans = interpolate(ptrans, 1f, t.Eased);
                        mySprite.Color = Color.White * trans;
                    };
                    base.Add(ttrans);
                }
                inside = false;
            }
        }
        direction.Normalize();
        // The step is 1 + Speed * 0.05 px per frame times TimeRate: speed 0 gives 1, speed 5 gives
        // 1.25, speed 30 gives 2.5.
        pos = from + direction * (1f + settings["Speed"] * 0.05f) * Engine.TimeRate;
        Position = new Vector2((float) Math.Round(pos.X, 0), (float) Math.Round(pos.Y, 0));
    }

    public override void Update() {
        Player player = Scene.Tracker.GetEntity<Player>();
        if (player != null && !player.Dead) {
            // Recomputed only for a living player, so berryflag keeps its last value through a
            // death.
            berryflag = player.Leader.Followers.Any(follower => follower.Entity is PizzaBerry);
        }
        if (manual) {
            changeSettings(Lap3modModule.Settings.EnablePizzaFace, Lap3modModule.Settings.GoldenDeath, Lap3modModule.Settings.PizzaFaceSpeed, Lap3modModule.Settings.PizzaSpawnTime, Lap3modModule.Settings.PizzaFaceHitbox);
        }
        if (settings["Enabled"] == 1) {
            if (!enabled) {
                enabled = true;
                // The hitbox setting is passed as the circle radius, despite being called a diameter
                // elsewhere. A chaser that was never enabled has no hitbox.
                Collider = new Monocle.Circle(settings["Diameter"], 0f, 0f);
                // Enabling restarts the spawn countdown at Delay frames.
                spawnTimer = settings["Delay"];
            }
        }
        else {
            if (enabled) {
                enabled = false;
                mySprite.Color = Color.White * 0f;
                Audio.SetParameter(rumble, "fade", 0);
                Collider = null;
                if (Get<Tween>() != null) {
                    Remove(ttrans);
                }
            }
        }
        // Credits rooms never run the chase.
        if (player != null && !level.Session.Level.StartsWith("credits") && enabled) {
            // A circle's HalfSize.X equals its radius, so a changed Diameter rebuilds the
            // collider.
            if (Collider.HalfSize.X != settings["Diameter"]) {
                Collider = new Monocle.Circle(settings["Diameter"], 0f, 0f);
            }
            // Finishes a reset that was deferred until the player stopped counting as just
            // respawned.
            if (waitForPlayer && !player.JustRespawned) {
                waitForPlayer = false;
                resetpos();
                return;
            }
            // All timers pause while the player is not in control.
            if (!player.InControl) {
                return;
            }
            if (spawnTimer > 0) {
                spawnTimer--;
            }
            else if (spawnTimer == 0) {
                // At the end of the countdown the chaser resets onto the player and laughs.
                // Setting -1 makes the chase branch run from the next frame.
                resetpos();
                spawnTimer = -1;
                Audio.Play("event:/miveTo/pizzaface_laugh_2");
            }
            else if (!player.JustRespawned) {
                if (Scene.OnInterval(0.2f))
                {
                    TrailManager.Add(this, Color.Red * 0.8f, 0.75f);
                }
                if (chaseTimer > 0)
                {
                    chaseTimer--;
                }
                else
                {
                    // Aims 9 px above the player's position, the same point resetpos uses.
                    tweento(player.Position - new Vector2(0f, 9f));
                }
            }
        }
        base.Update();
    }

    /// <summary>
    /// Puts the chaser on the player, invisible and silent, and holds it for Delay * 5 frames (15
    /// gives 75) before it moves.
    /// </summary>
    public void resetpos() {
        if (enabled) {
            caught = false;
            Remove(ttrans);
            ptrans = 1f;
            trans = 1f;
            chaseTimer = settings["Delay"] * 5;
            Player player = Scene.Tracker.GetEntity<Player>();
            mySprite.Color = Color.White * 0f;
            Audio.SetParameter(rumble, "fade", 0);
            if (player != null) {
                pos = player.Position - new Vector2(0f, 9f);
                Position = player.Position - new Vector2(0f, 9f);
            }
            if (player == null) {
                // Without a player, or right after a respawn, the rest is deferred through
                // waitForPlayer.
                waitForPlayer = true;
            }
            else if (player.JustRespawned) {
                waitForPlayer = true;
            }
            else {
                // A reset during the countdown, such as from a room load, sets spawnTimer to 0.
                // The next in-control frame then runs the countdown-end branch, resetting again
                // with the laugh. A reset at 0 moves straight to chasing.
                if (spawnTimer > 0)
                {
                    spawnTimer = 0;
                }
                else if (spawnTimer == 0)
                {
                    spawnTimer = -1;
                }
                // Delay * 5 is computed in ints before dividing by 60f: 15 * 5 = 75, and 75 / 60f
                // = 1.25 s.
                ttrans = Tween.Create(Tween.TweenMode.YoyoOneshot, Ease.Linear, (settings["Delay"] * 5 / 60f), start: true);
                ttrans.OnUpdate = delegate (Tween t) {
                    mySprite.Color = Color.White * t.Eased;
                };
                base.Add(ttrans);
            }
        }
    }

    /// <summary>
    /// Overwrites all five values. A triggered call also ends manual copying and refreshes the HUD
    /// rows.
    /// </summary>
    public void changeSettings(bool enab, bool golden, int speed, int spawn, int hitbox, bool triggered = false) {
        settings["Enabled"] = enab ? 1 : 0;
        settings["Reset"] = golden ? 1 : 0;
        settings["Speed"] = speed;
        settings["Delay"] = spawn;
        settings["Diameter"] = hitbox;

        if (triggered) {
            manual = false;
            foreach (string key in display.Keys) {
                // With enab true every row updates. With enab false only the Enabled row shows and
                // the others are hidden.
                if (key == "Enabled" | enab) {
                    display[key].UpdateCount(settings[key], key);
                }
                else {
                    display[key].Hide();
                }
            }
        }
    }
}

//This handles the pizzaface setting trigger method.
[CustomEntity("pizzaFaceSettings")]
private class pizzaFaceSettings : Trigger {
    private EntityData d;
    public pizzaFaceSettings(EntityData data, Vector2 offset) : base(data, offset) {
        d = data;
    }

    /// <summary>
    /// With needBerry set, the trigger applies only while the player leads a PizzaBerry. Nothing
    /// happens if no chaser is tracked.
    /// </summary>
    public override void OnEnter(Player player)
    {   
        if (d.Bool("needBerry")) {
            if (player.Leader.Followers.Any(follower => follower.Entity is PizzaBerry)) {
                base.Scene.Tracker.GetEntity<PizzaFace>()?.changeSettings(d.Bool("enabled"), d.Bool("forceGoldDeath"), d.Int("speed"), d.Int("spawnDelay"), d.Int("diameter"), true);
            }
        }
        else {
            base.Scene.Tracker.GetEntity<PizzaFace>()?.changeSettings(d.Bool("enabled"), d.Bool("forceGoldDeath"), d.Int("speed"), d.Int("spawnDelay"), d.Int("diameter"), true);
        }
        base.OnEnter(player);
    }
}

/// <summary>
/// Has no behavior of its own; PizzaBerry.Update tests the player against it. It is Tracked so
/// CollideCheck can find it.
/// </summary>
[CustomEntity("pizzaBerryCollectTrigger")]
[Tracked(false)]
private class pizzaBerryCollectTrigger : Trigger {
    public pizzaBerryCollectTrigger(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

}
