// Stand-in for Blazorise's DataGrid (not served here): a table of the registered columns with Contains filters, header-click sorting and row clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Blazorise.DataGrid
{
    public enum DataGridFilterMethod { Contains }
    public enum DataGridSortMode { Multiple }

    /// <summary>Handed to a column's FilterTemplate.</summary>
    public class FilterContext
    {
    }

    public class DataGridRowMouseEventArgs<TItem> : EventArgs
    {
        public DataGridRowMouseEventArgs(TItem item) => Item = item;
        public TItem Item { get; }
    }

    public class DataGrid<TItem> : BaseComponent
    {
        private readonly List<DataGridColumn<TItem>> columns = new();
        private readonly Dictionary<DataGridColumn<TItem>, string> filters = new();
        /// <summary>Sorted columns in the order they were clicked; the first one sorts first.</summary>
        private readonly List<(DataGridColumn<TItem> Column, bool Descending)> sorts = new();

        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public bool Filterable { get; set; }
        [Parameter] public DataGridFilterMethod FilterMethod { get; set; }
        [Parameter] public bool Sortable { get; set; }
        [Parameter] public DataGridSortMode SortMode { get; set; }
        /// <summary>
        /// This stub never reads Editable, so the grid shows no editing controls, while Blazorise's
        /// DataGrid turns on row editing when it is set.
        /// </summary>
        [Parameter] public bool Editable { get; set; }
        [Parameter] public int PageSize { get; set; }
        [Parameter] public bool Striped { get; set; }
        [Parameter] public bool Hoverable { get; set; }
        /// <summary>
        /// This stub never reads RowSelectable, so every row gets a click handler, while
        /// Blazorise's DataGrid calls it to decide whether a row may be selected.
        /// </summary>
        [Parameter] public Func<TItem, bool> RowSelectable { get; set; }
        [Parameter] public EventCallback<DataGridRowMouseEventArgs<TItem>> RowClicked { get; set; }
        [Parameter] public Action<IEnumerable<TItem>> FilteredDataChanged { get; set; }

        internal void AddColumn(DataGridColumn<TItem> column)
        {
            if (!columns.Contains(column))
            {
                columns.Add(column);
                StateHasChanged();
            }
        }

        /// <summary>Data filtered by every Filterable column (Contains, ignoring case), then sorted.</summary>
        public List<TItem> FilteredData()
        {
            IEnumerable<TItem> rows = Data ?? Enumerable.Empty<TItem>();
            foreach (var (column, text) in filters.Where(f => Filterable && f.Key.Filterable && !string.IsNullOrEmpty(f.Value)))
                rows = rows.Where(item => column.Text(item).Contains(text, StringComparison.OrdinalIgnoreCase));

            IOrderedEnumerable<TItem> ordered = null;
            foreach (var (column, descending) in sorts)
            {
                Func<TItem, object> key = column.Value;
                ordered = ordered == null
                    ? (descending ? rows.OrderByDescending(key) : rows.OrderBy(key))
                    : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            return (ordered ?? rows).ToList();
        }

        /// <summary>A header click sorts ascending, then descending, then drops the column's sort.</summary>
        internal void ToggleSort(DataGridColumn<TItem> column)
        {
            int index = sorts.FindIndex(s => s.Column == column);
            if (index < 0)
                sorts.Add((column, false));
            else if (!sorts[index].Descending)
                sorts[index] = (column, true);
            else
                sorts.RemoveAt(index);
        }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            List<TItem> rows = FilteredData();
            FilteredDataChanged?.Invoke(rows);

            b.OpenComponent<CascadingValue<DataGrid<TItem>>>(0);
            b.AddAttribute(1, "Value", this);
            b.AddAttribute(2, "IsFixed", true);
            b.AddAttribute(3, "ChildContent", ChildContent);
            b.CloseComponent();

            b.OpenElement(4, "table");
            b.AddMultipleAttributes(5, Attributes);
            b.AddAttribute(6, "class", Classes("table", Striped ? "table-striped" : null, Hoverable ? "table-hover" : null));
            b.OpenElement(7, "thead");
            b.OpenElement(8, "tr");
            foreach (var column in columns)
            {
                b.OpenElement(9, "th");
                b.AddAttribute(10, "class", Heading.Align(column.HeaderTextAlignment));
                if (column.Width != null) b.AddAttribute(11, "style", "width:" + column.Width);
                if (Sortable && column.Sortable)
                    b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort(column)));
                b.AddContent(13, column.Caption);
                int sort = sorts.FindIndex(s => s.Column == column);
                if (sort >= 0) b.AddContent(14, sorts[sort].Descending ? " ▼" : " ▲");
                b.CloseElement();
            }
            b.CloseElement();
            if (Filterable && columns.Any(c => c.Filterable))
            {
                b.OpenElement(15, "tr");
                foreach (var column in columns)
                {
                    b.OpenElement(16, "th");
                    b.AddAttribute(17, "class", Heading.Align(column.HeaderTextAlignment));
                    if (!column.Filterable) { }
                    else if (column.FilterTemplate != null)
                        b.AddContent(18, column.FilterTemplate(new FilterContext()));
                    else
                    {
                        b.OpenElement(19, "input");
                        b.AddAttribute(20, "class", "form-control");
                        b.AddAttribute(21, "value", filters.GetValueOrDefault(column));
                        b.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => filters[column] = e.Value?.ToString()));
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(23, "tbody");
            // This stub shows only the first PageSize rows and renders no pager, while Blazorise's
            // DataGrid lets the user page through the remaining rows.
            foreach (TItem item in PageSize > 0 ? rows.Take(PageSize) : rows)
            {
                b.OpenElement(24, "tr");
                b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RowClicked.InvokeAsync(new DataGridRowMouseEventArgs<TItem>(item))));
                foreach (var column in columns)
                {
                    b.OpenElement(26, "td");
                    b.AddAttribute(27, "class", Heading.Align(column.TextAlignment));
                    if (column.DisplayTemplate != null)
                        b.AddContent(28, column.DisplayTemplate(item));
                    else
                        b.AddContent(29, column.Text(item));
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
    }

    /// <summary>A column bound to the property named by Field; it registers itself with its grid.</summary>
    public class DataGridColumn<TItem> : ComponentBase
    {
        [CascadingParameter] public DataGrid<TItem> ParentDataGrid { get; set; }
        [Parameter] public string Field { get; set; }
        [Parameter] public string Caption { get; set; }
        [Parameter] public bool Sortable { get; set; } = true;
        [Parameter] public bool Filterable { get; set; } = true;
        [Parameter] public bool Editable { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public TextAlignment TextAlignment { get; set; }
        [Parameter] public TextAlignment HeaderTextAlignment { get; set; }
        [Parameter] public RenderFragment<TItem> DisplayTemplate { get; set; }
        [Parameter] public RenderFragment<FilterContext> FilterTemplate { get; set; }

        internal object Value(TItem item) => typeof(TItem).GetProperty(Field)?.GetValue(item);

        internal string Text(TItem item) => Value(item)?.ToString() ?? "";

        protected override void OnInitialized() => ParentDataGrid?.AddColumn(this);
    }

    /// <summary>
    /// This stub adds nothing, so the column shows the value's ToString text such as "True", while
    /// Blazorise's DataGridCheckColumn renders a checkbox.
    /// </summary>
    public class DataGridCheckColumn<TItem> : DataGridColumn<TItem>
    {
    }
}
