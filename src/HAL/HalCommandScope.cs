/*
 * The target of a command: a node, a gateway or a group. Node is zero.
 */
namespace Rentador.HAL
{
    public enum HalCommandScope
    {
        Node,
        Gateway,
        Group
    }
}
