/*
 * Renders a side panel of type and connection filters plus a multi-key sort list, then one
 * NodeComponent per node in NodeList that survives the filters, in sorted order. The filter and
 * sort handlers only change fields and re-render, and each render rebuilds the sorted, filtered
 * list. Per-node visibility flags live in a dictionary keyed by node Id. OnInitialized and
 * OnParametersSet fill it and subscribe to each node's NameChanged, and Dispose removes those
 * subscriptions. A touch flag stops the mouse handlers from acting once a touch event has been
 * seen.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Rentador.Core;
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;

namespace Rentador.Components
{
    public class Nodes : ComponentBase, IDisposable
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Filters

        private bool showMicroDali = true;
        private bool showPSLight = true;
        private bool showPSPlug = true;
        private bool showPSUnknown = true;
        private bool showLux = true;
        private bool showUnknown = true;

        /// <summary>
        /// When true, nodes whose Connected is true are skipped, so this narrows the list further
        /// after the type filters.
        /// </summary>
        private bool showUnconnected;

        // Right bars

        private int rightSort = -250;
        /// <summary>
        /// The filter panel's CSS right offset: -250 keeps it off to the side, and 0 shows it.
        /// </summary>
        private int rightFilter = -250;

        /// <summary>
        /// Set by the first touch event and never cleared, so from then on mouse hover and click
        /// handlers do nothing.
        /// </summary>
        private bool touch;

        [Parameter] public List<Node> NodeList { get; set; }
        [Parameter] public bool Nested { get; set; }

        private SortingList sortingList;
        private List<Node> sortedList;

        /// <summary>
        /// Holds one flag per node Id. It must have an entry for every node in NodeList, because
        /// BuildRenderTree indexes it directly and would throw KeyNotFoundException on a missing
        /// Id.
        /// </summary>
        private Dictionary<int, bool> visibilityDict;

        /// <summary>
        /// Every node given a NameChanged handler, so Dispose can remove it again.
        /// </summary>
        private List<Node> subscribedNodes = new List<Node>();

        /// <summary>
        /// Sequence numbers are fixed literals, so the diff can match elements across renders. The
        /// numbers inside the loops repeat on each pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Filter panel toggle

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-toggle");
            // The toggle moves with the panel: right:0px when hidden (-250 + 250) and right:250px
            // when shown (0 + 250).
            builder.AddAttribute(2, "style", "right:" + (rightFilter + 250).ToString() + "px;top:0px;z-index:1000;");
            builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, ShowFilter));
            builder.AddAttribute(4, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, ToggleFilter));
            builder.AddMarkupContent(5, "<i class=\"fas fa-filter\"></i>");
            builder.CloseElement();

            // Filter panel

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "floorplan-right-panel");
            builder.AddAttribute(8, "style", "right: " + rightFilter.ToString() + "px;top:0px;z-index:1000;");
            builder.AddAttribute(9, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HideFilter));

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllNodes));
            builder.AddContent(13, "Zobrazit vše");
            builder.CloseElement();

            // Each call gets its own region sequence (20 to 26), so the helper can reuse local
            // sequences 0 to 9 without clashing.
            AddFilterCheck(builder, 20, showUnconnected, value => showUnconnected = value, () => showUnconnected, " Pouze nepřipojené");
            AddFilterCheck(builder, 21, showMicroDali, value => showMicroDali = value, () => showMicroDali, "DaliBridge");
            AddFilterCheck(builder, 22, showPSLight, value => showPSLight = value, () => showPSLight, "PowerSwitch - světlo");
            AddFilterCheck(builder, 23, showPSPlug, value => showPSPlug = value, () => showPSPlug, "PowerSwitch - zásuvka");
            AddFilterCheck(builder, 24, showPSUnknown, value => showPSUnknown = value, () => showPSUnknown, "PowerSwitch - neurčené");
            AddFilterCheck(builder, 25, showLux, value => showLux = value, () => showLux, "Luxmetr");
            AddFilterCheck(builder, 26, showUnknown, value => showUnknown = value, () => showUnknown, "Neznámé");

            builder.OpenComponent<Divider>(30);
            builder.AddAttribute(31, "Margin", Margin.Is0);
            builder.CloseComponent();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDefaultOrder));
            builder.AddContent(35, "Výchozí třídění");
            builder.CloseElement();

            // Sorting

            foreach (var item in sortingList)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "right-panel-sort");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "custom-control custom-checkbox");
                // The new state is the negation of item.Active as it was at render time. The click
                // and touchstart handlers pass a flag so SortChange can tell them apart.
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortChange(item, !item.Active, false)));
                builder.AddAttribute(45, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, () => SortChange(item, !item.Active, true)));
                // Raw markup is used here, so the checkbox shows Active but has no binding of its
                // own; the surrounding div's handlers do the toggling.
                if (item.Active)
                    builder.AddMarkupContent(46, "<input type=\"checkbox\" class=\"custom-control-input m-2\" checked>");
                else
                    builder.AddMarkupContent(47, "<input type=\"checkbox\" class=\"custom-control-input m-2\">");
                builder.OpenElement(48, "label");
                builder.AddAttribute(49, "class", "custom-control-label");
                builder.AddContent(50, item.Name);
                builder.CloseElement();
                builder.CloseElement();

                if (item.Active)
                {
                    builder.OpenComponent<Icon>(51);
                    builder.AddAttribute(52, "Name", item.Descending ? IconName.SortDown : IconName.SortUp);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            // Node list

            if (NodeList.Count == 0)
            {
                // With no nodes, a heading replaces the list and the method returns. The filter
                // and sort panel above is still rendered.
                builder.OpenComponent<Heading>(60);
                builder.AddAttribute(61, "Size", (HeadingSize)1);
                builder.AddAttribute(62, "Margin", Margin.Is4);
                builder.AddAttribute(63, "Alignment", (TextAlignment)2);
                builder.AddAttribute(64, "ChildContent", (RenderFragment)(content => content.AddContent(65, "ŽÁDNÉ PRVKY")));
                builder.CloseComponent();
                return;
            }

            // GetSortedNodes returns a fresh sorted copy on every render, so NodeList itself keeps
            // its order.
            foreach (var node in GetSortedNodes())
            {
                // A node is shown only if it matches at least one enabled category. PowerSwitch
                // nodes are split by ConnectedDevice, and a node that matches no clause is hidden.
                var typeShown =
                    (node.Type == NodeType.Microrisc_DaliBridge && showMicroDali) ||
                    (node.Type == default(NodeType) && showLux) ||
                    (node.Type == NodeType.Ralrorex_PowerSwitch && node.ConnectedDevice == default(Device) && showPSLight) ||
                    (node.Type == NodeType.Ralrorex_PowerSwitch && node.ConnectedDevice == Device.PLUG && showPSPlug) ||
                    (node.Type == NodeType.Ralrorex_PowerSwitch && node.ConnectedDevice == Device.UNKNOWN && showPSUnknown) ||
                    (node.Type == NodeType.UNKNOWN && showUnknown);

                if (!typeShown) continue;
                if (showUnconnected && node.Connected) continue;

                builder.OpenComponent<NodeComponent>(70);
                builder.AddAttribute(71, "NodeObject", node);
                builder.AddAttribute(72, "Nested", Nested);
                // Passes the stored flag back in, so a child's visibility outlives re-renders of
                // this component.
                builder.AddAttribute(73, "Visibility", visibilityDict[node.Id]);
                // The child reports changes through this callback. It only updates the dictionary
                // and does not trigger a render here.
                builder.AddAttribute(74, "VisibilityChanged", (Action<int, bool>)Node_VisibilityChanged);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Renders one Blazorise Check bound to a bool field through the setter and expression
        /// supplied by the caller. The value passed in is the field's current value at render time.
        /// </summary>
        private void AddFilterCheck(RenderTreeBuilder builder, int sequence, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "right-panel-check");
            builder.OpenComponent<Check<bool>>(2);
            builder.AddAttribute(3, "Margin", Margin.Is2);
            // The raw onchange also writes the field and re-renders, in addition to
            // CheckedChanged.
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
            {
                setValue((bool)args.Value);
                StateHasChanged();
            }));
            builder.AddAttribute(5, "Checked", value);
            builder.AddAttribute(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.AddAttribute(7, "CheckedExpression", valueExpression);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, label)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override void OnInitialized()
        {
            // Resets every filter to show all. It does not touch sortingList, which is created
            // only on the next line.
            ShowAllNodes();
            sortingList = new SortingList(new[] {"Název", "Typ", "Připojené zařízení", "Brána", "Adresa prvku"});
            // Must follow the construction above, because ShowDefaultOrder calls
            // sortingList.DefaultSort.
            ShowDefaultOrder();

            // Add visibility status

            visibilityDict = new Dictionary<int, bool>();
            foreach (var node in NodeList)
            {
                // Dictionary.Add throws if NodeList holds two nodes with the same Id.
                visibilityDict.Add(node.Id, false);
                node.NameChanged += Node_NameChanged;
                subscribedNodes.Add(node);
            }
        }

        /// <summary>
        /// Only adds entries for new nodes; nodes removed from NodeList keep their entry and their
        /// NameChanged subscription until Dispose.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Add possibly missing visibility status

            foreach (var node in NodeList)
            {
                // The ContainsKey check stops duplicates and re-subscription for nodes already
                // known. An Id seen before keeps its old flag.
                if (visibilityDict.ContainsKey(node.Id) == false)
                {
                    visibilityDict.Add(node.Id, false);
                    node.NameChanged += Node_NameChanged;
                    subscribedNodes.Add(node);
                }
            }

            StateHasChanged();
        }

        private List<Node> GetSortedNodes()
        {
            // Copy list

            var sortedList = new List<Node>();
            // Sorts a copy, so the parameter list passed in by the parent is left as it is.
            sortedList.AddRange(NodeList);

            // Sort copied list

            sortedList.Sort((a, b) =>
            {
                // Keys are compared in sortingList's order, and the first non-zero result decides.
                // For example, two nodes both named "A" tie on Název, so Typ is compared next.
                var result = 0;
                foreach (var item in sortingList)
                {
                    // The check sits at the top of the loop, so a result set by the last key falls
                    // through to the return below.
                    if (result != 0) return result;
                    switch (item.Name)
                    {
                        case "Název":
                            if (item.Descending)
                                result = string.Compare(b.Name, a.Name);
                            else
                                result = string.Compare(a.Name, b.Name);
                            break;
                        case "Typ":
                            if (item.Descending)
                                result = b.Type.CompareTo(a.Type);
                            else
                                result = a.Type.CompareTo(b.Type);
                            break;
                        case "Připojené zařízení":
                            if (item.Descending)
                                result = b.ConnectedDevice.CompareTo(a.ConnectedDevice);
                            else
                                result = a.ConnectedDevice.CompareTo(b.ConnectedDevice);
                            break;
                        case "Brána":
                            // Reads Gateway.Id, so every node needs a non-null Gateway when this
                            // key is used.
                            if (item.Descending)
                                result = b.Gateway.Id.CompareTo(a.Gateway.Id);
                            else
                                result = a.Gateway.Id.CompareTo(b.Gateway.Id);
                            break;
                        case "Adresa prvku":
                            if (item.Descending)
                                result = b.Number.CompareTo(a.Number);
                            else
                                result = a.Number.CompareTo(b.Number);
                            break;
                    }
                }

                return result;
            });

            return sortedList;
        }

        private void ShowAllNodes()
        {
            showUnconnected = false;
            showMicroDali = true;
            showPSLight = true;
            showPSPlug = true;
            showPSUnknown = true;
            showLux = true;
            showUnknown = true;
        }

        private void ShowDefaultOrder()
        {
            // Restores the list's default key order and directions, then re-renders.
            sortingList.DefaultSort();
            StateHasChanged();
        }

        private void ShowFilter()
        {
            // After a touch, the toggle's touchstart owns the panel, so the emulated mousedown and
            // mouseleave are ignored.
            if (!touch)
            {
                rightFilter = 0;
                StateHasChanged();
            }
        }

        private void HideFilter()
        {
            if (!touch)
            {
                rightFilter = -250;
                StateHasChanged();
            }
        }

        private void ToggleFilter()
        {
            // Switches the panel between hidden (-250) and shown (0) and marks the session as
            // touch-driven.
            touch = true;
            if (rightFilter == -250)
                rightFilter = 0;
            else
                rightFilter = -250;
            StateHasChanged();
        }

        public void Node_NameChanged(object sender, EventArgs e)
        {
            // InvokeAsync runs StateHasChanged on the component's dispatcher, whatever thread
            // raised NameChanged.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        public void Node_VisibilityChanged(int nodeId, bool nodeVisibility)
        {
            // An unknown Id is logged rather than added, so the dictionary only grows through the
            // lifecycle methods.
            if (visibilityDict.ContainsKey(nodeId))
            {
                visibilityDict[nodeId] = nodeVisibility;
            }
            else
            {
                logger.Warn($"Nodes.Node_VisibilityChanged({nodeId},{nodeVisibility}): {nodeId} not found in visibilityDict.");
            }
        }

        /// <summary>
        /// Every node subscribed so far is unsubscribed, also those no longer in NodeList.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var node in subscribedNodes)
            {
                node.NameChanged -= Node_NameChanged;
            }
        }

        private void SortChange(SortingListItem item, bool value, bool isTouch)
        {
            // Once a touch was seen, clicks are the ones emulated after a tap and are ignored.
            touch = touch || isTouch;
            // A touch call always acts. A click acts only while no touch has been seen.
            if (isTouch || !touch)
            {
                if (value)
                {
                    sortingList.AddSort(item);
                }
                else
                {
                    sortingList.RemoveSort(item);
                }

                StateHasChanged();
            }
        }
    }
}
