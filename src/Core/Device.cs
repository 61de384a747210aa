/*
 * Kinds of device a node drives; UNKNOWN is -1, so a zero default is LIGHT.
 */
namespace Rentador.Core
{
    public enum Device
    {
        UNKNOWN = -1,
        LIGHT   =  0,
        PLUG    =  1
    }
}
