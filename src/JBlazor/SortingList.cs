using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JBlazor
{
    public class SortingListItem
    {
        public string Name { get; set; }
        public bool Active { get; set; }
        public bool Descending { get; set; }
    }

    /// <summary>
    /// Sort keys in precedence order: the active keys in the order they were switched on, then
    /// the others in their default order.
    /// </summary>
    public class SortingList : IEnumerable<SortingListItem>
    {
        private readonly string[] names;
        private List<SortingListItem> items;

        public SortingList(string[] names)
        {
            this.names = names;
            DefaultSort();
        }

        /// <summary>
        /// Every key inactive and ascending, in the order of the names given.
        /// </summary>
        public void DefaultSort()
        {
            items = names.Select(n => new SortingListItem { Name = n }).ToList();
        }

        /// <summary>
        /// Switches the key on, ascending, after the keys already active.
        /// </summary>
        public void AddSort(SortingListItem item)
        {
            items.Remove(item);
            items.Insert(items.Count(i => i.Active), item);
            item.Active = true;
            item.Descending = false;
        }

        /// <summary>
        /// An ascending key turns descending; a descending key is switched off and goes back
        /// behind the active keys.
        /// </summary>
        public void RemoveSort(SortingListItem item)
        {
            if (!item.Descending)
            {
                item.Descending = true;
                return;
            }

            items.Remove(item);
            item.Active = false;
            item.Descending = false;
            items.Insert(items.Count(i => i.Active), item);
        }

        public IEnumerator<SortingListItem> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
