/*
 * Pairs a Node with a position. LocationChanged fires on every assignment to Location, even when
 * the value is unchanged. The constructor also assigns it, but no handler can be attached yet at
 * that point.
 */
using System;
using System.Drawing;

namespace Rentador.Core
{
    public class NodeLocation
    {
        private PointF location;
        public  event EventHandler LocationChanged;

        public Node   Node { get; set; }
        public PointF Location 
        { 
            get
            {
                return location;
            }
            set
            {
                location = value;
                LocationChanged?.Invoke(this, new EventArgs());
            }
        }

        public NodeLocation(Node node, PointF location)
        {
            Node = node;
            Location = location;
        }
    }
}
