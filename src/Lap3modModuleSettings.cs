/*
 * Menu options the module reads, with SettingRange bounds on each numeric value.
 */
namespace Celeste.Mod.Lap3mod
{
    public class Lap3modModuleSettings : EverestModuleSettings
    {
        public bool EnablePizzaFace { get; set; } = true;
        
        [SettingRange(0, 10)]
        public int RumbleVolume { get; set; } = 10;
        
        public bool GoldenDeath { get; set; } = false;
        
        [SettingRange(0, 30)]
        public int PizzaFaceSpeed { get; set; } = 5;
        
        /// <summary>
        /// Frames of spawn wait, and times 5 the frames the chaser holds after a reset.
        /// </summary>
        [SettingRange(1, 20)]
        public int PizzaSpawnTime { get; set; } = 15;
        
        /// <summary>
        /// A change rebuilds the chaser's collider on its next update.
        /// </summary>
        [SettingRange(4, 16)]
        public int PizzaFaceHitbox { get; set; } = 8;
        
        [SettingRange(0, 10)]
        public int PizzaFaceCloseVisibility { get; set; } = 3;

        public enum ShowSettings {
            Hide,
            OnlyPaused,
            WhenUpdated
        };
        
        public ShowSettings SettingVisibility { get; set; } = ShowSettings.WhenUpdated;
        
        /// <summary>
        /// Text scale in tenths; SettingInGame(false) keeps it out of the in-game menu.
        /// </summary>
        [SettingInGame(false)]
        [SettingRange(0, 10)]
        public int SettingScale { get; set; } = 7;
    }
}
