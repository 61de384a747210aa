/*
 * Wraps a NodeLocation with a selection flag that starts false. Every other property reads the
 * wrapped node on access, so later changes to the node show up here without copying.
 */
using System;

namespace Rentador.Core
{
    public class NodeLocationSelect
    {
        public NodeLocation NodeLocation { get; set; }
        public string Name { get { return NodeLocation.Node.Name;    } }
        public NodeType Type { get { return NodeLocation.Node.Type;    } }
        public int    Number { get { return NodeLocation.Node.Number;    } }
        public Device ConnectedDevice { get { return NodeLocation.Node.ConnectedDevice;    } }
        /// <summary>
        /// This throws if the node has no Gateway, because the Gateway is dereferenced without a
        /// check.
        /// </summary>
        public string GatewayName { get { return NodeLocation.Node.Gateway.Name; } }
        public bool   IsSelected { get; set; }

        public NodeLocationSelect(NodeLocation nodeLocation)
        {
            NodeLocation = nodeLocation;
            IsSelected = false;
        }
    }
}
