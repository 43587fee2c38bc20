// Stand-in for the host's mod loader (Celeste.Mod), hook events (On.Celeste) and audio (FMOD.Studio).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings { }

    public class EverestModuleSession { }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingRangeAttribute : Attribute
    {
        /// <summary>
        /// The range is dropped here; the game keeps it to bound the setting in its options menu.
        /// </summary>
        public SettingRangeAttribute(int min, int max) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingInGameAttribute : Attribute
    {
        public SettingInGameAttribute(bool inGame) { }
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        public static readonly Dictionary<string, LogLevel> Levels = new();
        public static void SetLogLevel(string tag, LogLevel level) => Levels[tag] = level;
    }

    public interface IStrawberry { }

    public static class StrawberryRegistry
    {
        /// <summary>True when the entity is the first IStrawberry among its leader's followers.</summary>
        public static bool IsFirstStrawberry(Entity entity) =>
            entity.Get<Follower>()?.Leader?.Followers.FirstOrDefault(f => f.Entity is IStrawberry)?.Entity == entity;
    }

    /// <summary>Loads a mod folder: everest.yaml, its DLL, module, settings, session, custom entities and sprites.</summary>
    public static class Loader
    {
        private static readonly Dictionary<string, Type> entities = new();

        public static EverestModule LoadMod(string folder)
        {
            // Reads only flat key: value lines with list dashes dropped; the game's mod loader
            // parses the file as full YAML.
            var manifest = File.ReadAllLines(Path.Combine(folder, "everest.yaml"))
                .Select(line => line.Trim().TrimStart('-').Split(':', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(Path.Combine(folder, manifest["DLL"])));
            Type moduleType = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(EverestModule)));
            EverestModule module = (EverestModule)Activator.CreateInstance(moduleType);
            module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType ?? typeof(EverestModuleSettings));
            module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType ?? typeof(EverestModuleSession));
            foreach (Type type in assembly.GetTypes())
                foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>())
                    foreach (string id in attribute.IDs)
                        entities[id] = type;
            GFX.Game = new Atlas(Path.Combine(folder, "Graphics", "Atlases", "Gameplay"));
            GFX.SpriteBank = new SpriteBank(GFX.Game, Path.Combine(folder, "Graphics", "Sprites.xml"));
            module.Load();
            return module;
        }

        public static void Unload(EverestModule module) => module.Unload();

        // Null when no mod registers the data's name.
        public static Entity CreateEntity(EntityData data, string room)
        {
            if (!entities.TryGetValue(data.Name, out Type type))
                return null;
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            EntityID id = new(room, data.ID);
            ConstructorInfo withID = type.GetConstructor(any, new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
            // The offset is always Vector2.Zero here, so positions stay room-relative; the game's
            // level loader passes the room's position in the map.
            return (Entity)(withID != null
                ? withID.Invoke(new object[] { data, Vector2.Zero, id })
                : type.GetConstructor(any, new[] { typeof(EntityData), typeof(Vector2) }).Invoke(new object[] { data, Vector2.Zero }));
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public string[] IDs;
        public CustomEntityAttribute(params string[] ids) => IDs = ids;
    }
}

namespace On.Celeste
{
    using Level_ = global::Celeste.Level;
    using Player_ = global::Celeste.Player;
    using PlayerDeadBody_ = global::Celeste.PlayerDeadBody;

    // Each hook wraps the ones added before it; the innermost orig is the stand-in's own body.
    public static class Level
    {
        public delegate void orig_LoadLevel(Level_ self, Player_.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, Level_ self, Player_.IntroTypes playerIntro, bool isFromLoader);
        public static event hook_LoadLevel LoadLevel;

        internal static void Run(Level_ self, Player_.IntroTypes intro, bool isFromLoader, orig_LoadLevel body) =>
            (LoadLevel?.GetInvocationList().Cast<hook_LoadLevel>().Aggregate(body, (inner, hook) => (s, i, f) => hook(inner, s, i, f)) ?? body)(self, intro, isFromLoader);
    }

    public static class Player
    {
        public delegate PlayerDeadBody_ orig_Die(Player_ self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate PlayerDeadBody_ hook_Die(orig_Die orig, Player_ self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die Die;
        public delegate void orig_Added(Player_ self, Scene scene);
        public delegate void hook_Added(orig_Added orig, Player_ self, Scene scene);
        public static event hook_Added Added;

        internal static PlayerDeadBody_ RunDie(Player_ self, Vector2 direction, bool even, bool register, orig_Die body) =>
            (Die?.GetInvocationList().Cast<hook_Die>().Aggregate(body, (inner, hook) => (s, d, e, r) => hook(inner, s, d, e, r)) ?? body)(self, direction, even, register);

        internal static void RunAdded(Player_ self, Scene scene, orig_Added body) =>
            (Added?.GetInvocationList().Cast<hook_Added>().Aggregate(body, (inner, hook) => (s, sc) => hook(inner, s, sc)) ?? body)(self, scene);
    }
}

namespace FMOD.Studio
{
    /// <summary>A played event: its path, the parameters set on it and whether it was stopped. No bank is loaded or heard.</summary>
    public class EventInstance
    {
        public readonly string Path;
        public readonly Dictionary<string, float> Parameters = new();
        public bool Stopped;
        public EventInstance(string path) => Path = path;
        public void setParameterValue(string name, float value) => Parameters[name] = value;
    }
}
