/*
 * Holds one floorplan: a name, description, file reference and X/Y position, plus lists of placed
 * node and group locations. Each scalar setter stores the value and raises its own change event
 * only when the new value differs. AddNode, AddGroup, RemoveNode and RemoveGroup are the paths
 * that raise NodesChanged and GroupsChanged, since replacing the lists through their setters
 * raises nothing. The constructors write the backing fields directly, so no events fire during
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Rentador.Core
{
    public class Floorplan
    {

        private string name;
        private string description;
        private string file;
        private double x;
        private double y;

        public int Id { get; set; }
        public string Name { get => name; set { if (name != value) { name = value; NameChanged?.Invoke(this, new EventArgs()); } } }
        public string Description { get => description; set { if (description != value) { description = value; DescriptionChanged?.Invoke(this, new EventArgs()); } } }
        public string File { get => file; set { if (file != value) { file= value; FileChanged?.Invoke(this, new EventArgs()); } } }
        public List<NodeLocation> Nodes { get; set; }
        public List<GroupLocation> Groups { get; set; }
        /// <summary>
        /// X and Y share LocationChanged, so moving in both axes raises it twice, once per setter.
        /// </summary>
        public double X { get => x; set { if (x != value) { x = value; LocationChanged?.Invoke(this, new EventArgs()); } } }
        public double Y { get => y; set { if (y != value) { y = value; LocationChanged?.Invoke(this, new EventArgs()); } } }


        public event EventHandler NameChanged;
        public event EventHandler DescriptionChanged;
        public event EventHandler FileChanged;
        public event EventHandler NodesChanged;
        public event EventHandler GroupsChanged;
        public event EventHandler LocationChanged;

        /// <summary>
        /// Both constructors start with empty lists; the second one also sets the stored Id.
        /// </summary>
        public Floorplan(string name, string description, string file)
        {
            this.name = name;
            this.description = description;
            this.file = file;
            Nodes = new List<NodeLocation>();
            Groups = new List<GroupLocation>();
        }

        public Floorplan(int id, string name, string description, string file)
        {
            Id = id;
            this.name = name;
            this.description = description;
            this.file = file;
            Nodes = new List<NodeLocation>();
            Groups = new List<GroupLocation>();
        }

        /// <summary>
        /// Appends without checking for an existing location of the same node, so duplicates can be
        /// added.
        /// </summary>
        public void AddNode(NodeLocation nodeLocation)
        {
            Nodes.Add(nodeLocation);
            NodesChanged?.Invoke(this, new EventArgs());
        }

        public void RemoveNode(NodeLocation nodeLocation)
        {
            // Matches on the node's Id rather than on the location object, so any location for the
            // same node removes the first match. When there is no match, nothing is removed and no
            // event is raised.
            int i = Nodes.FindIndex(n => n.Node.Id == nodeLocation.Node.Id);
            if (i >= 0)
            {
                Nodes.RemoveAt(i);
                NodesChanged?.Invoke(this, new EventArgs());
            }
        }

        public void AddGroup(GroupLocation groupLocation)
        {
            Groups.Add(groupLocation);
            GroupsChanged?.Invoke(this, new EventArgs());
        }

        public void RemoveGroup(GroupLocation groupLocation)
        {
            // Same Id-based matching as RemoveNode, applied to groups.
            int i = Groups.FindIndex(g => g.Group.Id == groupLocation.Group.Id);
            if (i >= 0)
            {
                Groups.RemoveAt(i);
                GroupsChanged?.Invoke(this, new EventArgs());
            }
        }




    }
}
