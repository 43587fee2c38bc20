// Does the host's part for Lap3mod: loads the mod folder through the stand-in's loader, starts a small
// map as a fresh load, and plays one command a line from standard input as a player's input.
using System;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

// Uses the first argument as the mod folder, else the current one; the module's _Settings object
// is what the set command edits.
EverestModule module = Loader.LoadMod(args.Length > 0 ? args[0] : ".");

// Width and height default to 0; the pairs become Values, so a key given twice makes ToDictionary
// throw.
EntityData Data(string name, int id, float x, float y, int width = 0, int height = 0, params (string, object)[] values) =>
    new() { Name = name, ID = id, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Item1, v => v.Item2) };

MapData map = new()
{
    Levels =
    {
        new LevelData { Name = "a", Spawn = new Vector2(200, 100), Entities = {
            Data("pizzaBerry", 1, 224, 94),
            Data("pizzaBlock", 2, 160, 84, 8, 16),
            Data("pizzaBlock", 3, 248, 84, 8, 16, ("invert", true)),
            Data("pizzaFaceSettings", 4, 168, 44, 16, 16, ("needBerry", true), ("enabled", true), ("forceGoldDeath", false), ("speed", 10), ("spawnDelay", 5), ("diameter", 10)) } },
        new LevelData { Name = "b", Spawn = new Vector2(200, 100), Entities = {
            Data("pizzaFaceSettings", 1, 216, 84, 16, 16, ("enabled", true), ("forceGoldDeath", false), ("speed", 0), ("spawnDelay", 20), ("diameter", 6)),
            Data("pizzaBerryCollectTrigger", 2, 240, 84, 16, 16) } },
        new LevelData { Name = "credits", Spawn = new Vector2(200, 100) },
    }
};

Level level = new(new Session(map));
Engine.Scene = level;
level.LoadLevel(Player.IntroTypes.Respawn, true);
// sounds counts the Audio.Played entries already reported, so each output line lists only sounds
// new since the last one.
int frame = 0, sounds = 0;

// Runs count frames, none when count is 0 or less; the player is looked up each frame because a
// death removes it and a restart replaces the scene.
void Frames(int count, Action<Player> move = null)
{
    for (int i = 0; i < count; i++)
    {
        if (Engine.Scene is Level current && current.Tracker.GetEntity<Player>() is Player player)
            move?.Invoke(player);
        Engine.Update();
        (Engine.Scene as Level)?.Render();
        frame++;
    }
}

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    string note = "";
    // Only the bad-input exceptions named below are reported after the line; any other exception
    // ends the program.
    try
    {
        // A missing or unreadable count gives 0, so a bare right runs no frames.
        int n = words.Length > 1 && int.TryParse(words[1], out int parsed) ? parsed : 0;
        switch (words[0])
        {
            // One pixel a frame: right 10 moves up to 10 pixels, stopping early at a collidable
            // solid.
            case "right": Frames(n, p => p.MoveH(1)); break;
            case "left": Frames(n, p => p.MoveH(-1)); break;
            case "up": Frames(n, p => p.MoveV(-1)); break;
            case "down": Frames(n, p => p.MoveV(1)); break;
            case "wait": Frames(n); break;
            case "pause": level.Paused = true; Frames(1); break;
            case "resume": level.Paused = false; Frames(1); break;
            case "room":
                if (!map.Levels.Any(room => room.Name == words[1]))
                    throw new ArgumentException("unknown room " + words[1]);
                level.TransitionTo(words[1]);
                Frames(1);
                break;
            case "complete": level.Completed = true; Frames(1); break;
            case "set":
                // Enum values parse by member name, others through Convert.ChangeType; a missing
                // value throws IndexOutOfRangeException and an unreadable one FormatException,
                // both reported.
                PropertyInfo setting = module._Settings.GetType().GetProperty(words[1]) ?? throw new ArgumentException("unknown setting " + words[1]);
                Type type = setting.PropertyType;
                setting.SetValue(module._Settings, type.IsEnum ? Enum.Parse(type, words[2]) : Convert.ChangeType(words[2], type));
                Frames(1);
                break;
            default: throw new ArgumentException("unknown command " + words[0]);
        }
    }
    catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or InvalidOperationException)
    {
        note = " error: " + e.Message;
    }
    // A LevelExit, or the new Level it starts, replaces Engine.Scene; the report follows the new
    // Level and keeps the last one while the exit is current.
    level = Engine.Scene as Level ?? level;
    Player you = level.Tracker.GetEntity<Player>();
    // Found by type name because the type comes from the mod assembly loaded at run time.
    Entity chaser = level.Entities.FirstOrDefault(e => e.GetType().Name == "PizzaFace");
    string where = Engine.Scene is LevelExit ? "level exit" : you == null ? "dead" : $"({you.X},{you.Y})";
    string carries = string.Join(",", you?.Leader.Followers.Select(f => f.Entity.GetType().Name) ?? Enumerable.Empty<string>());
    string blocks = string.Join(",", level.Entities.Where(e => e.GetType().Name == "PizzaBlock").Select(e => e.Collidable ? "solid" : "passable"));
    string played = string.Join(",", Audio.Played.Skip(sounds).Select(s => s.Path.Split('/').Last()));
    // Keeps text draws only, which the font records in quotes, left of x 1920, once each.
    string hud = string.Join(",", Engine.Drawn.Where(d => d.What.StartsWith('"') && d.Where.X < 1920).Select(d => d.What).Distinct());
    // Chaser alpha is its sprite's A over 255, so 128 prints 0.50.
    Console.WriteLine($"{line,-22} frame {frame} room {level.Session.Level} player {where} chaser {(chaser == null ? "none" : $"({chaser.X},{chaser.Y}) a={chaser.Get<Sprite>().Color.A / 255f:0.00}")} carries [{carries}] blocks [{blocks}] sounds [{played}] hud [{hud}]{note}");
    sounds = Audio.Played.Count;
    Engine.Drawn.Clear();
}
