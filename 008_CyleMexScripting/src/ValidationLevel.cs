/*
 * Three levels numbered 1 to 3, with the other names as aliases; since none of them is 0, a
 * default value matches no named member.
 */
namespace CyleMex.Scripting
{
    public enum ValidationLevel
    {
        Static = 1,
        Load = 2,
        Smoke = 3,
        Lua = Load,
        Simulation = Smoke,
        Client = Static,
        ScriptsImages = Smoke,
        Self = Static,
        Instanced = Smoke,
    }
}
