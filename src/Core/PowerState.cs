/*
 * OFF is zero, so an unset value reads as OFF.
 */
namespace Rentador.Core
{
    public enum PowerState
    {
        ON = 1,
        OFF = 0,
        BOOT = 2
    }
}
