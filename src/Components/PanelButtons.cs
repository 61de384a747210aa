/*
 * Renders a heading and then one row per group in controlPanel.Groups, with the group's name on
 * the left and, on the right, either an off/on button pair or a line of lux figures. The buttons
 * appear only when the group is not in automatic mode and SCADA does not control it; pressing one
 * calls controlPanel.SetPowerGroup with that group and state. OnInitialized hooks each group's
 * AutoChanged and ActualAutoValueChanged events so the screen redraws when they fire, and Dispose
 * unhooks the same handlers.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Blazorise;
using Rentador.Core;

namespace Rentador.Components
{
    /// <summary>
    /// One-touch screen: an off/on button pair per group, or the lux state of a group that is in
    /// automatic mode or under SCADA, as in the group card's header.
    /// </summary>
    public class PanelButtons : ComponentBase, IDisposable
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Heading>(0);
            builder.AddAttribute(1, "Size", HeadingSize.Is3);
            builder.AddAttribute(2, "Margin", Margin.Is4);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(heading => heading.AddContent(4, "Tlačítka")));
            builder.CloseComponent();

            foreach (Group group in controlPanel.Groups)
            {
                // Each group's row sits in its own region, so the sequence numbers inside it
                // restart at 0 on every pass of the loop without clashing with the heading's 0–4.
                builder.OpenRegion(5);
                builder.OpenComponent<Row>(0);
                builder.AddAttribute(1, "Class", "card-spacing group-nodes");
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<Column>(3);
                    row.AddAttribute(4, "ColumnSize", ColumnSize.Is6);
                    row.AddAttribute(5, "ChildContent", (RenderFragment)(column =>
                    {
                        column.OpenComponent<Text>(6);
                        column.AddAttribute(7, "Weight", TextWeight.Bold);
                        column.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, group.Name)));
                        column.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.OpenComponent<Column>(10);
                    row.AddAttribute(11, "ColumnSize", ColumnSize.Is6);
                    row.AddAttribute(12, "ChildContent", (RenderFragment)(column =>
                    {
                        // The buttons show when Auto is 0 and either the group has a negative
                        // SCADA address or SCADA is off in the settings; a group with Auto 0,
                        // ScadaAddress 3 and ScadaON true gets the lux line instead.
                        if (group.Auto == 0 && (group.ScadaAddress < 0 || !controlPanel.Settings.ScadaON))
                        {
                            // The two buttons take the sequence blocks 13–19 and 20–26, and the
                            // lux text starts at 30, so the two branches never share numbers.
                            AddPowerButton(column, 13, group, PowerState.OFF, "Vypnout");
                            AddPowerButton(column, 20, group, PowerState.ON, "Zapnout");
                        }
                        else
                        {
                            column.OpenComponent<Text>(30);
                            column.AddAttribute(31, "Weight", TextWeight.Bold);
                            column.AddAttribute(32, "Alignment", TextAlignment.Right);
                            column.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(34, $"LUX: {group.HysteresisMin} - {group.HysteresisMax} ( {group.ActualAutoValue} ) - {group.Value}%")));
                            column.CloseComponent();
                        }
                    }));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Emits one button on seven consecutive sequence numbers starting at sequence; ON is drawn
        /// green (Success) and OFF grey (Secondary).
        /// </summary>
        private void AddPowerButton(RenderTreeBuilder builder, int sequence, Group group, PowerState power, string caption)
        {
            builder.OpenComponent<Button>(sequence);
            builder.AddAttribute(sequence + 1, "Float", Float.Right);
            builder.AddAttribute(sequence + 2, "Class", "group-button-power");
            builder.AddAttribute(sequence + 3, "Color", power == PowerState.ON ? Color.Success : Color.Secondary);
            // The callback is bound to this component, so Blazor re-renders the panel after
            // SetPowerGroup returns.
            builder.AddAttribute(sequence + 4, "Clicked", EventCallback.Factory.Create(this, () => controlPanel.SetPowerGroup(group, power)));
            builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(button => button.AddContent(sequence + 6, caption)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Regulation and SCADA change the groups from other threads, so their changes re-render
        /// through InvokeAsync.
        /// </summary>
        protected override void OnInitialized()
        {
            foreach (Group group in controlPanel.Groups)
            {
                group.AutoChanged += Group_Changed;
                group.ActualAutoValueChanged += Group_Changed;
            }
        }

        /// <summary>
        /// The task from InvokeAsync is not awaited: the handler returns at once to the thread that
        /// raised the event, and the redraw runs later on the component's dispatcher.
        /// </summary>
        private void Group_Changed(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Removes exactly the handlers added in OnInitialized, so the groups stop referencing this
        /// component and stop asking it to redraw once it is gone.
        /// </summary>
        public void Dispose()
        {
            foreach (Group group in controlPanel.Groups)
            {
                group.AutoChanged -= Group_Changed;
                group.ActualAutoValueChanged -= Group_Changed;
            }
        }
    }
}
