/*
 * A selectable wrapper that holds a Node directly, with a flag that starts false. The other
 * properties read the node on each access, and GatewayName needs a non-null Gateway.
 */
using System;

namespace Rentador.Core
{
    public class NodeSelect
    {
        public Node   Node { get; set; }
        public string Name       => Node.Name;
        public NodeType Type  { get { return Node.Type; } }
        public int    Number     => Node.Number;
        public Device ConnectedDevice => Node.ConnectedDevice;
        public string GatewayName       => Node.Gateway.Name;
        public bool   IsSelected { get; set; }

        public NodeSelect(Node node)
        {
            Node = node;
            IsSelected = false;
        }
    }
}
