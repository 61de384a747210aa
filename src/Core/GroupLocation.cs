/*
 * Pairs a Group with a position. LocationChanged fires on every assignment to Location, even when
 * the value is unchanged. The constructor also assigns it, but no handler can be attached yet at
 * that point.
 */
using System.Drawing;
using System;

namespace Rentador.Core
{
    public class GroupLocation
    {
        private PointF location;
        public event EventHandler LocationChanged;

        public Group Group   { get; set; }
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

        public GroupLocation(Group group, PointF location)
        {
            Group = group;
            Location = location;
        }
    }
}
