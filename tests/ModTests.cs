/*
 * Tests the mod end to end. The mod is loaded through Loader and levels are built from LevelData.
 * Each test steps frames with Engine.Update and then checks entities, the sounds logged in
 * Audio.Played and the draws logged in Engine.Drawn. SaveData.Instance, those two logs and the
 * module's static Settings are shared by every test, so tests run one at a time. Each test resets
 * the logs in the constructor, and Dispose unloads the module.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Lap3mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the mod from its folder as the host's loader does, and plays frames of a level.
public class ModTests : IDisposable
{
    /// <summary>
    /// Loaded once per test instance and unloaded again in Dispose.
    /// </summary>
    private readonly EverestModule module;
    private Level level;

    public ModTests()
    {
        // xUnit builds a new instance per test, but these statics live on, so they are reset here,
        // before the mod loads.
        SaveData.Instance = new SaveData();
        Audio.Played.Clear();
        Engine.Drawn.Clear();
        // Combining four ".." segments with the test output folder climbs four directories to
        // reach the mod's folder.
        module = Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    }

    public void Dispose() => Loader.Unload(module);

    /// <summary>
    /// This is the same object as module._Settings, as the loading test asserts.
    /// </summary>
    private static Lap3modModuleSettings Settings => Lap3modModule.Settings;
    /// <summary>
    /// Null when the scene is not a Level or no Player is tracked, for example after a death. The
    /// catch tests rely on that.
    /// </summary>
    private Player Player => (Engine.Scene as Level)?.Tracker.GetEntity<Player>();
    /// <summary>
    /// Matches entities by runtime type name only, searching the current scene.
    /// </summary>
    private Entity[] All(string type) => ((Level)Engine.Scene).Entities.Where(e => e.GetType().Name == type).ToArray();
    /// <summary>
    /// Single throws on zero or several chasers, so every use also checks there is exactly one.
    /// </summary>
    private Entity Chaser => All("PizzaFace").Single();
    /// <summary>
    /// Alpha byte scaled to 0..1; an alpha of 128 reads as about 0.502.
    /// </summary>
    private float Opacity => Chaser.Get<Sprite>().Color.A / 255f;
    /// <summary>
    /// The first logged sound ending in "rumble"; it throws if none was played.
    /// </summary>
    private EventInstance Rumble => Audio.Played.First(s => s.Path.EndsWith("rumble"));
    private int Played(string sound) => Audio.Played.Count(s => s.Path.EndsWith(sound));

    /// <summary>
    /// Named values go into the dictionary; a repeated key makes ToDictionary throw.
    /// </summary>
    private static EntityData Data(string name, int id, float x, float y, int width = 16, int height = 16, params (string, object)[] values) =>
        new() { Name = name, ID = id, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Item1, v => v.Item2) };

    private static LevelData Room(string name, params EntityData[] entities) => new() { Name = name, Spawn = new Vector2(200, 100), Entities = entities.ToList() };

    private void Start(params LevelData[] rooms)
    {
        // With no rooms given, a single room "a" is used. Every room spawns at (200, 100).
        level = new Level(new Session(new MapData { Levels = rooms.Length > 0 ? rooms.ToList() : new() { Room("a") } }));
        // Set before LoadLevel so that Player and All, which read Engine.Scene, see this level.
        Engine.Scene = level;
        level.LoadLevel(Player.IntroTypes.Respawn, true);
    }

    private void Run(int frames, float moveX = 0f)
    {
        for (int i = 0; i < frames; i++)
        {
            // Moves the player before each frame; the null check skips frames while the player is
            // dead.
            Player?.MoveH(moveX);
            Engine.Update();
        }
    }

    // Starts a chase: the player moves, the chaser spawns on it, and the player is set 100 px to its right.
    private void Chase()
    {
        Settings.PizzaSpawnTime = 2;
        Start();
        Run(1, 1f);
        // With spawn time 4 the laugh came on the fifth frame (1 moving, 3 idle, 1 more). The
        // chaser then sat 9 px above the player.
        Run(3);
        Player.X += 100f;
        Run(10);
    }

    [Fact]
    public void Loading_gives_settings_session_and_hooks_until_unload()
    {
        Assert.IsType<Lap3modModuleSession>(module._Session);
        Assert.Same(module._Settings, Settings);
        Start();
        Assert.Single(All("PizzaFace"));
        // After unloading, a fresh level has no chaser, which shows the hooks were removed.
        Loader.Unload(module);
        Start();
        Assert.Empty(All("PizzaFace"));
    }

    [Fact]
    public void Fresh_load_adds_one_chaser_and_transition_or_respawn_resets_it()
    {
        Start(Room("a"), Room("b"));
        // Each load adds five settings displays, and a reload adds them again with no duplicates.
        Assert.Equal(5, All("PizzaSettingDisplay").Length);
        Run(30, 1f);
        level.TransitionTo("b");
        Assert.Equal(Player.Position - new Vector2(0f, 9f), Chaser.Position);
        level.Reload();
        Assert.Single(All("PizzaFace"));
        Assert.Equal(5, All("PizzaSettingDisplay").Length);
    }

    [Fact]
    public void Chaser_waits_laughs_fades_in_then_chases_leaving_a_trail()
    {
        Settings.PizzaSpawnTime = 4;
        Settings.PizzaFaceSpeed = 10;
        Start();
        Run(1, 1f);
        Run(3);
        Assert.Equal(0, Played("pizzaface_laugh_2"));
        Run(1);
        Assert.Equal(1, Played("pizzaface_laugh_2"));
        Assert.Equal(Player.Position - new Vector2(0f, 9f), Chaser.Position);
        Player.X += 100f;
        Run(10);
        // After 10 of its fade frames the chaser is about half visible. After 20 it is fully
        // visible and still has not moved.
        Assert.InRange(Opacity, 0.4f, 0.6f);
        Vector2 start = Chaser.Position;
        Run(10);
        Assert.Equal(1f, Opacity);
        Assert.Equal(start, Chaser.Position);
        Engine.Drawn.Clear();
        Run(48);
        // 48 frames moved it 72 px, which is 1.5 px per frame at speed 10. Four red trail draws at
        // 0.8 alpha appear in that span.
        Assert.Equal(start + new Vector2(72f, 0f), Chaser.Position);
        Assert.Equal(4, Engine.Drawn.Count(d => d.What == "trail" && d.Color == Color.Red * 0.8f));
    }

    [Fact]
    public void Chaser_does_nothing_in_credits()
    {
        Start(Room("credits-end"));
        Run(100, 1f);
        // In the "credits-end" room the chaser stays at the origin and never laughs.
        Assert.Equal(Vector2.Zero, Chaser.Position);
        Assert.Equal(0, Played("pizzaface_laugh_2"));
    }

    [Fact]
    public void Catching_kills_a_player_in_control_after_the_pause_then_restarts_from_the_respawn()
    {
        Settings.PizzaSpawnTime = 2;
        Start();
        Run(1, 1f);
        // The 3 + 9 frames put the chaser on the player, yet no kill happens. While InControl is
        // false it waits; one frame after control returns, the player dies.
        Run(3 + 9);
        Assert.False(Player.Dead);
        Player.InControl = false;
        Run(5);
        Assert.NotNull(Player);
        Player.InControl = true;
        Run(1);
        Assert.Null(Player);
        Assert.Single(All("PlayerDeadBody"));
        // Seventy frames cover the death and respawn.
        Run(70);
        Assert.True(Player.JustRespawned);
        Run(5, 1f);
        // After five frames moving right, the chaser sits 4 px left of the point 9 px above the
        // player.
        Assert.Equal(Player.Position - new Vector2(0f, 9f) - new Vector2(4f, 0f), Chaser.Position);
    }

    [Fact]
    public void Golden_death_restarts_the_chapter_as_a_fresh_load()
    {
        Settings.GoldenDeath = true;
        Settings.PizzaSpawnTime = 2;
        Start(Room("a"), Room("b"));
        level.TransitionTo("b");
        Run(1, 1f);
        // Steps up to 100 frames, stopping as soon as the scene leaves this level.
        for (int i = 0; i < 100 && Engine.Scene == level; i++)
            Run(1);
        Assert.Equal(LevelExit.Mode.GoldenBerryRestart, Assert.IsType<LevelExit>(Engine.Scene).ExitMode);
        // One more update replaces the exit with a new Level. It starts in room "a" rather than
        // "b", with one chaser and the rumble stopped.
        Engine.Update();
        Assert.NotSame(level, Engine.Scene);
        Assert.Equal("a", ((Level)Engine.Scene).Session.Level);
        Assert.Single(All("PizzaFace"));
        Assert.True(Rumble.Stopped);
    }

    [Fact]
    public void Rumble_fades_with_distance_and_stops_when_caught_or_disabled()
    {
        Settings.PizzaFaceSpeed = 0;
        Settings.RumbleVolume = 5;
        Chase();
        Vector2 before = Chaser.Position;
        Run(1);
        float distance = Vector2.Distance(before, Player.Position - new Vector2(0f, 9f));
        // Worked case: at a distance of 100 the expected fade is exp(-0.4) × 0.5 ≈ 0.335, compared
        // to 4 decimals.
        Assert.Equal(Math.Exp(-distance / 250) * 0.5, Rumble.Parameters["fade"], 4);
        // Disabling the chaser at runtime silences the rumble, hides it and removes its collider,
        // so standing on it no longer kills.
        Settings.EnablePizzaFace = false;
        Run(1);
        Assert.Equal(0f, Rumble.Parameters["fade"]);
        Assert.Equal(0f, Opacity);
        Assert.Null(Chaser.Collider);
        Player.Position = Chaser.Position;
        Run(1);
        Assert.NotNull(Player);
    }

    [Theory]
    [InlineData(3, 0.3f)]
    [InlineData(10, 1f)]
    public void Chaser_fades_to_close_visibility_near_the_player_and_back(int visibility, float near)
    {
        Settings.PizzaFaceSpeed = 0;
        Settings.PizzaFaceHitbox = 4;
        Settings.PizzaFaceCloseVisibility = visibility;
        Chase();
        // Thirty pixels away counts as near with hitbox 4; 130 px away the chaser returns to full
        // opacity.
        Player.X = Chaser.X + 30f;
        Run(20);
        Assert.Equal(near, Opacity, 2);
        Player.X += 100f;
        Run(20);
        Assert.Equal(1f, Opacity);
    }

    [Fact]
    public void Caught_chaser_silences_the_rumble()
    {
        Chase();
        Run(2);
        Assert.NotEqual(0f, Rumble.Parameters["fade"]);
        // Steps up to 200 frames until the chaser catches the player.
        for (int i = 0; i < 200 && Player != null; i++)
            Run(1);
        Assert.Null(Player);
        Assert.Equal(0f, Rumble.Parameters["fade"]);
    }

    [Fact]
    public void Menu_settings_apply_each_frame_until_a_trigger_fires()
    {
        // The trigger's box spans x 300–316, so moving the player to x 308 fires it.
        Start(Room("a", Data("pizzaFaceSettings", 1, 300, 84, 16, 16, ("enabled", true), ("diameter", 12))));
        Settings.PizzaFaceHitbox = 10;
        Run(1);
        // Before the trigger the menu hitbox 10 applies directly as the collider half-size.
        Assert.Equal(10f, Chaser.Collider.HalfSize.X);
        Player.X = 308f;
        Run(1);
        Assert.Equal(12f, Chaser.Collider.HalfSize.X);
        Settings.PizzaFaceHitbox = 6;
        Settings.EnablePizzaFace = false;
        Run(1);
        // Once the trigger has fired, later menu changes, even disabling, no longer override its
        // diameter.
        Assert.Equal(12f, Chaser.Collider.HalfSize.X);
    }

    private string[] Hud()
    {
        Engine.Drawn.Clear();
        level.Render();
        // Keeps only quoted text drawn left of x 1920, with the quotes stripped.
        return Engine.Drawn.Where(d => d.What.StartsWith('"') && d.Where.X < 1920).Select(d => d.What.Trim('"')).ToArray();
    }

    [Fact]
    public void Settings_trigger_needs_the_berry_when_asked_and_shows_the_changed_values()
    {
        Start(Room("a", Data("pizzaFaceSettings", 1, 300, 84, 16, 16, ("needBerry", true), ("enabled", true), ("speed", 20), ("spawnDelay", 3), ("diameter", 12)),
            Data("pizzaBerry", 2, 224, 94)));
        Player.X = 308f;
        Run(60);
        // While needBerry is set and no berry is carried, the trigger does nothing: no HUD and the
        // default half-size 8.
        Assert.Empty(Hud());
        Assert.Equal(8f, Chaser.Collider.HalfSize.X);
        Player.X = 224f;
        Run(1);
        Player.X = 308f;
        Run(60);
        Assert.Equal(new[] { "Enabled: 1", "Reset: 0", "Speed: 20", "Delay: 3", "Diameter: 12" }, Hud());
        // The text is drawn at (1771, 99), that is 1920 − 154 + 5 by 124 − 25.
        Assert.Contains(Engine.Drawn, d => d.What == "\"Speed: 20\"" && d.Where == new Vector2(1920 - 154 + 5, 124 - 25));
        Run(100);
        // The display is still shown 100 frames later and gone after 200 more.
        Assert.Equal(5, Hud().Length);
        Run(100);
        Assert.Empty(Hud());
    }

    [Theory]
    [InlineData(Lap3modModuleSettings.ShowSettings.Hide, false, 0)]
    [InlineData(Lap3modModuleSettings.ShowSettings.OnlyPaused, false, 0)]
    [InlineData(Lap3modModuleSettings.ShowSettings.OnlyPaused, true, 1)]
    [InlineData(Lap3modModuleSettings.ShowSettings.WhenUpdated, false, 1)]
    public void Disabling_trigger_shows_only_Enabled_as_the_visibility_says(Lap3modModuleSettings.ShowSettings visibility, bool paused, int shown)
    {
        Settings.SettingVisibility = visibility;
        Start(Room("a", Data("pizzaFaceSettings", 1, 300, 84, 16, 16, ("enabled", false))));
        Player.X = 308f;
        Run(1);
        level.Paused = paused;
        Run(60);
        // The display shows only "Enabled: 0": never for Hide, only while paused for OnlyPaused,
        // and always for WhenUpdated.
        Assert.Equal(Enumerable.Repeat("Enabled: 0", shown), Hud());
        Assert.Null(Chaser.Collider);
    }

    private static LevelData BerryRoom(string name = "a", params EntityData[] more) =>
        Room(name, more.Append(Data("pizzaBerry", 1, 224, 94)).Append(Data("pizzaBerryCollectTrigger", 2, 300, 84)).ToArray());

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Berry_follows_then_collects_once_in_the_trigger_or_when_completed(bool completed)
    {
        Settings.EnablePizzaFace = false;
        Start(BerryRoom());
        Entity berry = All("PizzaBerry").Single();
        Player.X = 224f;
        Run(30);
        Assert.Equal(1, Played("strawberry_touch"));
        Assert.Same(berry, Player.Leader.Followers.Single().Entity);
        Assert.Equal(0, Played("strawberry_get"));
        level.Completed = completed;
        // Collection happens either in the trigger at x 308 or, once the level is completed, right
        // where the berry is carried.
        Player.X = completed ? 224f : 308f;
        Run(60);
        EntityID id = new("a", 1);
        Assert.Equal(1, Played("strawberry_get"));
        Assert.Contains(id, level.Session.Strawberries);
        Assert.Contains(id, level.Session.DoNotLoad);
        Assert.True(SaveData.Instance.CheckStrawberry(id));
        // A collected berry is saved, added to Strawberries and DoNotLoad, removed from the scene
        // and dropped as a follower.
        Assert.Null(berry.Scene);
        Assert.Empty(Player.Leader.Followers);
    }

    [Fact]
    public void Saved_berry_is_a_ghost_and_pulses_every_30_animation_frames()
    {
        SaveData.Instance.AddStrawberry(new EntityID("a", 1), false);
        Settings.EnablePizzaFace = false;
        Start(BerryRoom());
        Run(170);
        Assert.Equal(0, Played("strawberry_pulse"));
        Run(200);
        // No pulse after 170 frames, and two by frame 370.
        Assert.Equal(2, Played("strawberry_pulse"));
        level.Render();
        Assert.Contains(Engine.Drawn, d => d.What.Contains("ghostpizzaberry/idle"));
        Player.X = 224f;
        Run(1);
        // Touching a saved berry plays the blue touch sound rather than the normal one.
        Assert.Equal(1, Played("strawberry_blue_touch"));
    }

    [Fact]
    public void Carried_berry_is_handed_to_the_respawned_player()
    {
        Settings.EnablePizzaFace = false;
        Start(BerryRoom(), Room("b"));
        Player.X = 224f;
        Run(1);
        Player.Die(Vector2.Zero);
        Run(70);
        Entity berry = All("PizzaBerry").Single();
        Assert.Same(berry, Player.Leader.Followers.Single().Entity);
        level.TransitionTo("b");
        Player.Die(Vector2.Zero);
        level.Reload();
        berry = All("PizzaBerry").Single();
        Assert.Same(berry, Player.Leader.Followers.Single().Entity);
        // The handed berry starts at (200, 90), 10 px above the spawn, while the map data keeps
        // its placed position (224, 94).
        Assert.Equal(new Vector2(200, 90), berry.Position);
        Assert.Equal(new Vector2(224, 94), level.Session.Map.Levels[0].Entities.Last(e => e.Name == "pizzaBerry").Position);
    }

    [Fact]
    public void Death_that_does_not_go_through_stashes_no_berry()
    {
        Settings.EnablePizzaFace = false;
        Start(BerryRoom());
        Player.X = 224f;
        Run(1);
        SaveData.Instance.Assists.Invincible = true;
        // With invincibility, Die returns null and does not stash the berry, so the follower
        // dropped by hand stays gone after reload.
        Assert.Null(Player.Die(Vector2.Zero));
        Player.Leader.LoseFollower(Player.Leader.Followers[0]);
        level.Reload();
        Assert.Empty(Player.Leader.Followers);
    }

    [Fact]
    public void Blocks_are_solid_while_the_berry_is_carried_and_drawn_tile_by_tile()
    {
        Settings.EnablePizzaFace = false;
        // Block 3 is normal and spans x 160–184. Block 4 is inverted, 8 px wide, at x 248.
        Start(BerryRoom("a", Data("pizzaBlock", 3, 160, 84, 24, 16), Data("pizzaBlock", 4, 248, 84, 8, 16, ("invert", true))));
        Entity[] blocks = All("PizzaBlock");
        Run(1);
        // With no berry, only the inverted block is solid; carrying the berry swaps both.
        Assert.Equal(new[] { false, true }, blocks.Select(b => b.Collidable));
        Player.X = 224f;
        Run(2);
        Assert.Equal(new[] { true, false }, blocks.Select(b => b.Collidable));
        Run(40, -1f);
        // Walking left, the player stops at x 188 instead of passing the now solid block.
        Assert.Equal(188f, Player.X);
        Player.Die(Vector2.Zero);
        Run(30);
        // After the death the block is still solid.
        Assert.True(blocks[0].Collidable);
        Engine.Drawn.Clear();
        level.Render();
        var tiles = Engine.Drawn.Where(d => d.What.EndsWith("pizzablock")).ToArray();
        // Eight tiles in total: the 24×16 block gives 3×2 tiles of 8 px and the 8×16 block gives
        // 1×2.
        Assert.Equal(8, tiles.Length);
        Assert.Contains(tiles, t => t.Where == new Vector2(176, 92) && t.Color == Color.White);
        // The solid block's tiles are drawn white, and the non-solid inverted block at quarter
        // alpha.
        Assert.Contains(tiles, t => t.Where == new Vector2(248, 84) && t.Color == Color.White * 0.25f);
    }
}
