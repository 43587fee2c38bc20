/*
 * Declares the module's session type, which holds no data.
 */
namespace Celeste.Mod.Lap3mod;

public class Lap3modModuleSession : EverestModuleSession
{
public Lap3modModuleSession()
    {
        
    }
}
