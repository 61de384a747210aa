/*
 * Wraps a GroupLocation with a selection flag that starts false. Name reads the group on each
 * access, so a null GroupLocation or Group throws.
 */
namespace Rentador.Core
{
    public class GroupLocationSelect
    {
        public GroupLocation GroupLocation { get; set; }
        public string Name
        {
            get { return GroupLocation.Group.Name;    }
        }
        public bool IsSelected { get; set; }

        public GroupLocationSelect(GroupLocation groupLocation)
        {
            GroupLocation = groupLocation;
            IsSelected = false;
        }
    }
}
