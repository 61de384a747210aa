/*
 * Builds a form over controlPanel.Settings: each field shows the current value, and its change
 * callback writes the new value straight into that same Settings object. Nothing is stored until
 * the button runs Save, which calls controlPanel.SaveSettings and then shows a two-second success
 * notification. Every row goes through AddField, which pairs a label with an editor in a
 * horizontal field; AddSwitch and AddText are shortcuts for the switch and text-box rows.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Blazorise;
using JBlazor;
using Rentador.Core;

namespace Rentador.Components
{
    /// <summary>
    /// Edits the settings in place and saves them with ControlPanel.SaveSettings, which also
    /// applies the gateway block, the regulation pause and the SCADA link.
    /// </summary>
    public class PanelSettings : ComponentBase
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Inject]
        private NotificationState notificationState { get; set; }

        /// <summary>
        /// The start pages PanelHome knows, by position in the select.
        /// </summary>
        private static readonly string[] startupPages = { "", "Floorplans-Groups", "Floorplans-Nodes", "Buttons" };
        /// <summary>
        /// Captions kept index for index with startupPages; the loop below reads both arrays with
        /// the same i, so they must stay the same length.
        /// </summary>
        private static readonly string[] startupPageNames = { "Žádná", "Rozložení skupin", "Rozložení prvků", "Tlačítka" };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Read once per render; every callback below captures this reference, so edits land in
            // this object.
            Settings settings = controlPanel.Settings;

            builder.OpenComponent<Heading>(0);
            builder.AddAttribute(1, "Size", HeadingSize.Is3);
            builder.AddAttribute(2, "Margin", Margin.Is4);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(heading => heading.AddContent(4, "Nastavení")));
            builder.CloseComponent();

            // Each AddField call opens a region on the sequence given here (10–20), so the inner
            // numbers of every field can start again at 0.
            AddField(builder, 10, "Verze", field => field.AddContent(0, settings.Version));
            AddField(builder, 11, "Úvodní stránka", field =>
            {
                field.OpenComponent<Select<int>>(0);
                // The select works with positions, not page names: IndexOf gives -1 for a stored
                // name that is not in startupPages, and Math.Max turns that into 0, the "Žádná"
                // entry; "Buttons" maps to 3.
                field.AddAttribute(1, "SelectedValue", Math.Max(Array.IndexOf(startupPages, settings.StartupPage), 0));
                // Turns the chosen position back into the page name, e.g. position 2 stores
                // "Floorplans-Nodes".
                field.AddAttribute(2, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, value => settings.StartupPage = startupPages[value]));
                field.AddAttribute(3, "ChildContent", (RenderFragment)(select =>
                {
                    for (int i = 0; i < startupPages.Length; i++)
                        AddItem(select, i, startupPageNames[i]);
                }));
                field.CloseComponent();
            });
            AddField(builder, 12, "Úvodní rozložení", field =>
            {
                // StartupObj holds a floorplan id as text; when it is empty or not a number,
                // TryParse leaves floorplanId at 0, which selects the "Žádné" item.
                int.TryParse(settings.StartupObj, out int floorplanId);
                field.OpenComponent<Select<int>>(0);
                field.AddAttribute(1, "SelectedValue", floorplanId);
                // The reverse mapping: 0 is stored as an empty string and any other id as its
                // decimal text, so 7 becomes "7".
                field.AddAttribute(2, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, value => settings.StartupObj = value == 0 ? "" : value.ToString()));
                field.AddAttribute(3, "ChildContent", (RenderFragment)(select =>
                {
                    AddItem(select, 0, "Žádné");
                    foreach (Floorplan floorplan in controlPanel.Floorplans)
                        AddItem(select, floorplan.Id, floorplan.Name);
                }));
                field.CloseComponent();
            });
            AddSwitch(builder, 13, "SCADA zapnuta", settings.ScadaON, value => settings.ScadaON = value);
            AddText(builder, 14, "SCADA IP adresa", settings.ScadaIP, value => settings.ScadaIP = value);
            AddText(builder, 15, "SCADA jednotka", settings.ScadaUnit, value => settings.ScadaUnit = value);
            AddText(builder, 16, "SCADA perioda čtení [s]", settings.ScadaTimeout, value => settings.ScadaTimeout = value);
            AddField(builder, 17, "SCADA adresa heartbeatu (-1 = vypnuto)", field =>
            {
                field.OpenComponent<NumericEdit<int>>(0);
                // Min -1 lets the value go down to the "off" value named in the label, but no
                // lower.
                field.AddAttribute(1, "Min", -1);
                field.AddAttribute(2, "Value", settings.ScadaHeartbeatAddress);
                field.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create<int>(this, value => settings.ScadaHeartbeatAddress = value));
                field.CloseComponent();
            });
            AddSwitch(builder, 18, "Blokovat komunikaci s branami", settings.BlockGatewaysCommunication, value => settings.BlockGatewaysCommunication = value);
            AddSwitch(builder, 19, "Pozastavit automatickou regulaci", settings.PauseAutoRegulation, value => settings.PauseAutoRegulation = value);
            AddSwitch(builder, 20, "Servisní režim", settings.ServiceMode, value => settings.ServiceMode = value);

            builder.OpenComponent<Button>(30);
            builder.AddAttribute(31, "Color", Color.Success);
            builder.AddAttribute(32, "Margin", Margin.Is4);
            builder.AddAttribute(33, "Clicked", EventCallback.Factory.Create(this, Save));
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(button => button.AddContent(35, "Uložit")));
            builder.CloseComponent();
        }

        /// <summary>
        /// The label takes four of the twelve grid columns (col-4); body is the editor fragment
        /// from the caller and is placed in the FieldBody as it is.
        /// </summary>
        private void AddField(RenderTreeBuilder builder, int sequence, string label, RenderFragment body)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Field>(0);
            builder.AddAttribute(1, "Horizontal", true);
            builder.AddAttribute(2, "Padding", Padding.Is3.FromLeft);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<FieldLabel>(4);
                field.AddAttribute(5, "Class", "col-4");
                field.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, label)));
                field.CloseComponent();
                field.OpenComponent<FieldBody>(8);
                field.AddAttribute(9, "Padding", Padding.Is2.FromRight);
                field.AddAttribute(10, "ChildContent", body);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void AddItem(RenderTreeBuilder builder, int value, string caption)
        {
            builder.OpenComponent<SelectItem<int>>(0);
            builder.AddAttribute(1, "Value", value);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(3, caption)));
            builder.CloseComponent();
        }

        private void AddSwitch(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> changed)
        {
            AddField(builder, sequence, label, field =>
            {
                field.OpenComponent<Switch<bool>>(0);
                field.AddAttribute(1, "Checked", value);
                // Created with this component as receiver, so after changed runs the form
                // re-renders and shows the new value.
                field.AddAttribute(2, "CheckedChanged", EventCallback.Factory.Create(this, changed));
                field.CloseComponent();
            });
        }

        private void AddText(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> changed)
        {
            AddField(builder, sequence, label, field =>
            {
                field.OpenComponent<TextEdit>(0);
                field.AddAttribute(1, "Text", value);
                field.AddAttribute(2, "TextChanged", EventCallback.Factory.Create(this, changed));
                field.CloseComponent();
            });
        }

        private void Save()
        {
            // SaveSettings runs first, so the message appears only after it returns; if it throws,
            // no notification is shown.
            controlPanel.SaveSettings();
            notificationState.AddNotification("Nastavení uloženo", NotificationStyle.Success, 2000);
        }
    }
}
