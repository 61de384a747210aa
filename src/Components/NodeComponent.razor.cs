/*
 * Renders one HAL node as a collapsible card. The markup is built by hand with RenderTreeBuilder
 * over Blazorise components: a header with the name and a status or power switch, a body with
 * editable name, description and device fields, and type-specific controls (a calibration modal
 * for Ralrorex_Luxmeter, an intensity slider for Microrisc_DaliBridge). Below these, tabs list the
 * groups and floorplans that contain the node. Edit buffers are copied from NodeObject and are
 * written back only by Save, CaliberSave, OnValueChanged or PowerChanged, which then call
 * controlPanel.SaveNode or controlPanel.SetNodeHAL. OnInitialized subscribes to node and
 * control-panel events and Dispose removes the same handlers. The handlers update flags such as
 * powerChanging and commandState and rerender through InvokeAsync, which runs StateHasChanged on
 * the component's dispatcher.
 */
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Rentador.Core;
using Rentador.HAL;

namespace Rentador.Components
{
    /// <summary>
    /// Blazor component without a .razor template, so every element, attribute and sequence number
    /// is written out explicitly. It implements IDisposable so the event subscriptions made in
    /// OnInitialized can be removed when the component leaves the tree.
    /// </summary>
    public class NodeComponent: ComponentBase, IDisposable
    {
        /// <summary>
        /// The node shown by this card. BuildRenderTree, OnInitialized and the helpers dereference
        /// it without a null check, so a parent must always supply it.
        /// </summary>
        [Parameter]
        public Node NodeObject { get; set; }

        /// <summary>
        /// When true, the card gets the extra "nested" class and the address line omits the gateway
        /// name.
        /// </summary>
        [Parameter]
        public bool Nested { get; set; }

        /// <summary>
        /// Open state of the Collapse. VisibilityChange flips this local copy and reports the new
        /// value, so the parent must store it and pass it back; otherwise a parent rerender
        /// restores the value it last passed in, as with any Blazor parameter.
        /// </summary>
        [Parameter]
        public bool Visibility { get; set; }

        /// <summary>
        /// Receives the node Id and the new open state after each header click. It may be left
        /// unset, since it is invoked with ?.
        /// </summary>
        [Parameter]
        public Action<int, bool> VisibilityChanged { get; set; }

        /// <summary>
        /// Supplies the Groups and Floorplans lists, the group, floorplan and HAL-command events,
        /// and the SaveNode and SetNodeHAL calls that persist or send node changes.
        /// </summary>
        [Inject]
        private ControlPanel controlPanel { get; set; }

        /// <summary>
        /// Reference captured from the calibration Modal. It is assigned only when the node type is
        /// Ralrorex_Luxmeter, because the modal is rendered only for that type.
        /// </summary>
        private Blazorise.Modal modalCaliberLux;
        /// <summary>
        /// Calibration buffers bound to the modal's four numeric fields. ShowCalibration loads them
        /// from NodeObject and CaliberSave copies them back. Closing the modal with the cancel
        /// button leaves the node untouched, and the next ShowCalibration reloads them.
        /// </summary>
        private int realMin;
        private int realMax;
        private int caliberMin;
        private int caliberMax;

        /// <summary>
        /// Per-field pending flags. Each is set when its buffer differs from the node, and cleared
        /// by the matching save or cancel method or by the node's own change event.
        /// </summary>
        private bool nameToSave;
        private bool descriptionToSave;
        private bool deviceToSave;
        /// <summary>
        /// True while a power or value change reported by the node is waiting for the matching
        /// Loaded event. While it is set, the power switch and the intensity slider are disabled
        /// and GetState returns the waiting text.
        /// </summary>
        private bool powerChanging;

        /// <summary>
        /// Controls whether the Save and Storno buttons appear next to the name field. NameChanged,
        /// DescriptionChanged and DeviceChanged recompute it as "any of name, description or device
        /// differs from NodeObject".
        /// </summary>
        private bool needSave;

        /// <summary>
        /// Must equal one of the Tab Name values, "Groups" or "Floorplans", for a tab to be shown
        /// as selected.
        /// </summary>
        private string selectedTab = "Groups";
        /// <summary>
        /// Slider buffer. It follows the slider while dragging, and OnValueChanged copies it to
        /// NodeObject only on mouse up.
        /// </summary>
        private int value;

        private int commandState = 0; // 0 - none, 1 - adding, 2 - executing
        /// <summary>
        /// Name of the last HAL command seen for this node. It is kept after the command finishes,
        /// so the header spinner tests commandState as well.
        /// </summary>
        private CommandName commandName;

        /// <summary>
        /// Edit buffers for the three text and select fields. Typing changes only these, and Save
        /// copies them to NodeObject.
        /// </summary>
        private string name;
        private string description;
        /// <summary>
        /// Holds the Device enum as an int, so that the select's -1, 0 and 1 options can bind to
        /// it. Save casts it back to Device.
        /// </summary>
        private int device;

        /// <summary>
        /// Each RenderFragment lambda starts its own sequence space, so the numbering restarts
        /// inside nested fragments. The numbers stay constant per call site so that the diffing can
        /// match elements between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Accordion>(0);
            builder.AddAttribute(1, "Class", Nested ? " card-spacing nested" : "card-spacing");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(accordion =>
            {
                accordion.OpenComponent<Collapse>(3);
                // Bound to the Visibility parameter, which VisibilityChange toggles before the
                // rerender that follows the click.
                accordion.AddAttribute(4, "Visible", Visibility);
                accordion.AddAttribute(5, "Class", GetClassCard());
                accordion.AddAttribute(6, "ChildContent", (RenderFragment)(collapse =>
                {
                    collapse.OpenComponent<CollapseHeader>(7);
                    // Clicking anywhere on the header toggles the card and notifies the parent.
                    collapse.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VisibilityChange));
                    collapse.AddAttribute(9, "Class", GetClass());
                    collapse.AddAttribute(10, "ChildContent", (RenderFragment)RenderHeader);
                    collapse.CloseComponent();
                    collapse.OpenComponent<CollapseBody>(11);
                    collapse.AddAttribute(12, "ChildContent", (RenderFragment)RenderBody);
                    collapse.CloseComponent();
                }));
                accordion.CloseComponent();
            }));
            builder.CloseComponent();

            // Region 13 gives RenderCalibrationModal its own sequence space, so its numbers
            // starting at 0 cannot clash with the accordion's numbers above. modalCaliberLux is
            // assigned only when this branch runs.
            if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
            {
                builder.OpenRegion(13);
                RenderCalibrationModal(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Lays out one row: the node name in an 8-wide column and RenderStatus in a 4-wide column.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<Column>(2);
                row.AddAttribute(3, "ColumnSize", ColumnSize.Is8);
                row.AddAttribute(4, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<Blazorise.Text>(5);
                    column.AddAttribute(6, "Weight", TextWeight.Bold);
                    column.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
                    {
                        // Shows the saved NodeObject.Name, not the name buffer, so the header
                        // changes only after a save or a node-side rename.
                        text.AddContent(8, NodeObject.Name);
                        // The spinner appears only when the last HAL command for this node was
                        // GET_HWPID and it is still queued or running.
                        if (commandState > 0 && commandName == CommandName.GET_HWPID)
                        {
                            text.AddMarkupContent(9, "<div class=\"spinner-border\" role=\"status\" style=\"height:1rem;width:1rem;\"><span class=\"sr-only\">Loading...</span></div>");
                        }
                    }));
                    column.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<Column>(10);
                row.AddAttribute(11, "ColumnSize", ColumnSize.Is4);
                row.AddAttribute(12, "ChildContent", (RenderFragment)RenderStatus);
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Picks one of three status views and returns early after each. A disconnected node shows
        /// red text whatever its type. A connected Ralrorex_Luxmeter shows its LUX reading. Any
        /// other connected node gets a power switch.
        /// </summary>
        private void RenderStatus(RenderTreeBuilder builder)
        {
            if (!NodeObject.Connected)
            {
                builder.OpenComponent<Blazorise.Text>(0);
                builder.AddAttribute(1, "Weight", TextWeight.Bold);
                builder.AddAttribute(2, "Alignment", TextAlignment.Right);
                builder.AddAttribute(3, "Color", TextColor.Danger);
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(5, "NEPŘIPOJENO")));
                builder.CloseComponent();
                return;
            }

            if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
            {
                builder.OpenComponent<Blazorise.Text>(6);
                builder.AddAttribute(7, "Weight", TextWeight.Bold);
                builder.AddAttribute(8, "Alignment", TextAlignment.Right);
                builder.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(10, "<b>LUX:</b> ");
                    // Displays NodeObject.Value directly, so a new reading appears when a
                    // ValueChanged event triggers a rerender.
                    text.AddContent(11, NodeObject.Value);
                }));
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "float:right;");
            builder.OpenComponent<Switch<bool>>(14);
            // Checked reflects the node's actual Power, not a local copy. After a click it stays
            // in step once the node reports the change and the card rerenders.
            builder.AddAttribute(15, "Checked", NodeObject.Power == PowerState.ON);
            builder.AddAttribute(16, "CheckedChanged", EventCallback.Factory.Create<bool>(this, PowerChanged));
            // Disabled while a change is pending, or while the node belongs to any group with Auto
            // == 1, where direct switching is not offered.
            builder.AddAttribute(17, "Disabled", powerChanging || IsInAutoGroup());
            builder.AddAttribute(18, "Float", Float.Right);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(switchContent =>
            {
                switchContent.OpenComponent<Blazorise.Text>(20);
                switchContent.AddAttribute(21, "Weight", TextWeight.Bold);
                switchContent.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, GetState())));
                switchContent.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            // Clearing div so the floated switch does not overlap the content that follows.
            builder.AddMarkupContent(24, "<div style=\"clear:both;\"></div>");
        }

        /// <summary>
        /// Builds the card body from top to bottom: address and type, the name and description
        /// editors, the device selector unless the node is a luxmeter, then the type-specific
        /// controls, and finally the Groups and Floorplans tabs.
        /// </summary>
        private void RenderBody(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Blazorise.Text>(0);
            builder.AddAttribute(1, "Margin", Margin.Is2.FromBottom);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(3, "Adresa: ");
                text.AddContent(4, NodeObject.Number);
                // The gateway name is left out when Nested is true.
                text.AddContent(5, !Nested ? " - " + NodeObject.Gateway.Name : "");
            }));
            builder.CloseComponent();

            builder.OpenComponent<Blazorise.Text>(6);
            builder.AddAttribute(7, "Margin", Margin.Is2.FromBottom);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(9, "Typ: ");
                text.AddContent(10, NodeObject.Type);
            }));
            builder.CloseComponent();

            builder.OpenComponent<Field>(11);
            builder.AddAttribute(12, "Horizontal", true);
            builder.AddAttribute(13, "Padding", Padding.Is3.FromLeft);
            builder.AddAttribute(14, "Margin", Margin.Is1.FromBottom);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<FieldLabel>(16);
                field.AddAttribute(17, "Class", "gateway-label");
                field.AddAttribute(18, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(19, "Název:")));
                field.CloseComponent();
                field.OpenComponent<FieldBody>(20);
                field.AddAttribute(21, "Padding", Padding.Is2.FromRight);
                field.AddAttribute(22, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenComponent<TextEdit>(23);
                    body.AddAttribute(24, "Class", "gateway-input");
                    body.AddAttribute(25, "Placeholder", "Název prvku...");
                    // onchange and onkeyup both run NameChanged, so needSave is re-evaluated while
                    // the user types as well as on commit.
                    body.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NameChanged));
                    body.AddAttribute(27, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, NameChanged));
                    // Focusing the field may clear a default name through NameFocused.
                    body.AddAttribute(28, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, NameFocused));
                    body.AddAttribute(29, "Text", name);
                    // TextChanged keeps the name buffer in step with the input. TextExpression
                    // gives the Blazorise field the expression it expects for validation.
                    body.AddAttribute(30, "TextChanged", EventCallback.Factory.Create<string>(this, text => name = text));
                    body.AddAttribute(31, "TextExpression", (Expression<Func<string>>)(() => name));
                    body.CloseComponent();
                }));
                field.CloseComponent();
                // Save commits all three buffers and Storno reverts all three, so one pair of
                // buttons serves the name, description and device fields.
                if (needSave)
                {
                    field.OpenComponent<Button>(32);
                    field.AddAttribute(33, "Color", Color.Success);
                    field.AddAttribute(34, "Clicked", EventCallback.Factory.Create(this, Save));
                    field.AddAttribute(35, "Margin", Margin.Is2.FromRight);
                    field.AddAttribute(36, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(37, "Uložit")));
                    field.CloseComponent();
                    field.AddMarkupContent(38, "\r\n     ");
                    field.OpenComponent<Button>(39);
                    field.AddAttribute(40, "Color", Color.Secondary);
                    field.AddAttribute(41, "Clicked", EventCallback.Factory.Create(this, Cancel));
                    field.AddAttribute(42, "ChildContent", (RenderFragment)(button => button.AddContent(43, "Storno")));
                    field.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<Field>(44);
            builder.AddAttribute(45, "Horizontal", true);
            builder.AddAttribute(46, "Padding", Padding.Is3.FromLeft);
            builder.AddAttribute(47, "Margin", Margin.Is1.FromBottom);
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<FieldLabel>(49);
                field.AddAttribute(50, "Class", "gateway-label");
                field.AddAttribute(51, "ChildContent", (RenderFragment)(label => label.AddContent(52, "Popis:")));
                field.CloseComponent();
                field.OpenComponent<FieldBody>(53);
                field.AddAttribute(54, "Padding", Padding.Is2.FromRight);
                field.AddAttribute(55, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenComponent<TextEdit>(56);
                    body.AddAttribute(57, "Class", "gateway-input");
                    body.AddAttribute(58, "Placeholder", "Popis prvku...");
                    // Same dual wiring as the name field, so the Save buttons appear while typing
                    // in the description.
                    body.AddAttribute(59, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DescriptionChanged));
                    body.AddAttribute(60, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, DescriptionChanged));
                    body.AddAttribute(61, "Text", description);
                    body.AddAttribute(62, "TextChanged", EventCallback.Factory.Create<string>(this, text => description = text));
                    body.AddAttribute(63, "TextExpression", (Expression<Func<string>>)(() => description));
                    body.CloseComponent();
                }));
                field.CloseComponent();
            }));
            builder.CloseComponent();

            // A light sensor has no attached device, so the device selector is hidden for
            // Ralrorex_Luxmeter.
            if (NodeObject.Type != NodeType.Ralrorex_Luxmeter)
            {
                builder.OpenComponent<Field>(64);
                builder.AddAttribute(65, "Horizontal", true);
                builder.AddAttribute(66, "Padding", Padding.Is3.FromLeft);
                builder.AddAttribute(67, "Margin", Margin.Is1.FromBottom);
                builder.AddAttribute(68, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<FieldLabel>(69);
                    field.AddAttribute(70, "Class", "gateway-label");
                    field.AddAttribute(71, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(72, "Zařízení:")));
                    field.CloseComponent();
                    field.OpenComponent<FieldBody>(73);
                    field.AddAttribute(74, "Padding", Padding.Is2.FromRight);
                    field.AddAttribute(75, "ChildContent", (RenderFragment)(body =>
                    {
                        // Options -1, 0 and 1 are cast to Device on save. A stored device whose
                        // value is outside these three would match no option.
                        body.OpenComponent<Select<int>>(76);
                        body.AddAttribute(77, "Class", "gateway-input");
                        body.AddAttribute(78, "SelectedValue", device);
                        // DeviceChanged receives the chosen value directly, unlike the text
                        // handlers, which read the buffers.
                        body.AddAttribute(79, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, DeviceChanged));
                        body.AddAttribute(80, "ChildContent", (RenderFragment)(select =>
                        {
                            select.OpenComponent<SelectItem<int>>(81);
                            select.AddAttribute(82, "Value", -1);
                            select.AddAttribute(83, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(84, "Nedefinované")));
                            select.CloseComponent();
                            select.OpenComponent<SelectItem<int>>(85);
                            select.AddAttribute(86, "Value", 0);
                            select.AddAttribute(87, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(88, "Světlo")));
                            select.CloseComponent();
                            select.OpenComponent<SelectItem<int>>(89);
                            select.AddAttribute(90, "Value", 1);
                            select.AddAttribute(91, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(92, "Zásuvka")));
                            select.CloseComponent();
                        }));
                        body.CloseComponent();
                    }));
                    field.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The calibration button opens the modal that BuildRenderTree rendered for this same
            // node type.
            if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
            {
                builder.OpenComponent<Divider>(93);
                builder.CloseComponent();
                builder.OpenComponent<Button>(94);
                builder.AddAttribute(95, "Color", Color.Success);
                builder.AddAttribute(96, "Clicked", EventCallback.Factory.Create(this, ShowCalibration));
                builder.AddAttribute(97, "ChildContent", (RenderFragment)(button => button.AddContent(98, "Kalibrovat")));
                builder.CloseComponent();
            }

            // Intensity control, range 10 to 100 in steps of 10. Example: dragging from 50 to 70
            // sets value to 70 through ValueChanged. On mouse up, OnValueChanged sees 70 != 50,
            // stores 70 on NodeObject and sends it to the HAL if the node is ON.
            if (NodeObject.Type == NodeType.Microrisc_DaliBridge)
            {
                builder.OpenComponent<Divider>(99);
                builder.CloseComponent();
                builder.OpenComponent<Blazorise.Text>(100);
                builder.AddAttribute(101, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(102, "<b>Intenzita:</b> ");
                    // The label shows the committed NodeObject.Value, so it lags the slider until
                    // mouse up, or until the node raises ValueChanged.
                    text.AddContent(103, NodeObject.Value);
                    text.AddContent(104, "%");
                }));
                builder.CloseComponent();
                builder.OpenComponent<Slider<int>>(105);
                builder.AddAttribute(106, "Style", "width:50%;");
                builder.AddAttribute(107, "Value", this.value);
                builder.AddAttribute(108, "Min", 10);
                builder.AddAttribute(109, "Max", 100);
                builder.AddAttribute(110, "ValueChanged", EventCallback.Factory.Create<int>(this, ValueChanged));
                builder.AddAttribute(111, "Step", 10);
                // Uses the same disabling rule as the power switch.
                builder.AddAttribute(112, "Disabled", powerChanging || IsInAutoGroup());
                builder.AddAttribute(113, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, OnValueChanged));
                builder.CloseComponent();
            }

            builder.OpenComponent<Divider>(114);
            builder.CloseComponent();

            // Only the tab selection is stored. Both panels are rebuilt on every render.
            builder.OpenComponent<Tabs>(115);
            builder.AddAttribute(116, "SelectedTab", selectedTab);
            builder.AddAttribute(117, "SelectedTabChanged", EventCallback.Factory.Create<string>(this, OnSelectedTabChanged));
            builder.AddAttribute(118, "FullWidth", true);
            builder.AddAttribute(119, "Justified", true);
            builder.AddAttribute(120, "Items", (RenderFragment)(items =>
            {
                items.OpenComponent<Tab>(121);
                items.AddAttribute(122, "Name", "Groups");
                items.AddAttribute(123, "ChildContent", (RenderFragment)(tab => tab.AddContent(124, "Skupiny")));
                items.CloseComponent();
                items.OpenComponent<Tab>(125);
                items.AddAttribute(126, "Name", "Floorplans");
                items.AddAttribute(127, "ChildContent", (RenderFragment)(tab => tab.AddMarkupContent(128, "Rozložení")));
                items.CloseComponent();
            }));
            builder.AddAttribute(129, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<TabPanel>(130);
                content.AddAttribute(131, "Name", "Groups");
                content.AddAttribute(132, "ChildContent", (RenderFragment)(panel =>
                {
                    // GetGroups is recomputed on each render. The ControlPanel group events force
                    // a rerender so the list stays current.
                    foreach (Group group in GetGroups())
                    {
                        panel.OpenComponent<Blazorise.Text>(133);
                        panel.AddAttribute(134, "ChildContent", (RenderFragment)(text => text.AddContent(135, group.Name)));
                        panel.CloseComponent();
                    }
                }));
                content.CloseComponent();
                content.OpenComponent<TabPanel>(136);
                content.AddAttribute(137, "Name", "Floorplans");
                content.AddAttribute(138, "ChildContent", (RenderFragment)(panel =>
                {
                    // Like the groups list, this is recomputed per render and refreshed by the
                    // FloorplanAdded and FloorplanRemoved handlers.
                    foreach (Floorplan floorplan in GetFloorplans())
                    {
                        panel.OpenComponent<Blazorise.Text>(139);
                        panel.AddAttribute(140, "ChildContent", (RenderFragment)(text => text.AddContent(141, floorplan.Name)));
                        panel.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the calibration dialog, with four numeric fields and Save and Storno buttons, and
        /// captures its reference so ShowCalibration and CaliberSave can call Show and Hide.
        /// </summary>
        private void RenderCalibrationModal(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "Style", "color:black;");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(3);
                modal.CloseComponent();
                modal.OpenComponent<ModalContent>(4);
                modal.AddAttribute(5, "IsCentered", true);
                modal.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(7);
                    content.AddAttribute(8, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(9);
                        header.AddAttribute(10, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(11, "Kalibrování luxmetru")));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();

                    content.OpenComponent<ModalBody>(12);
                    content.AddAttribute(13, "ChildContent", (RenderFragment)(body =>
                    {
                        // Each field is passed its own sequence number, which
                        // RenderCalibrationField opens as a region, so the four calls reuse the
                        // same inner numbering without clashing.
                        RenderCalibrationField(body, 14, "Minimum Savee prvku:", realMin, v => realMin = v);
                        RenderCalibrationField(body, 15, "Minimum měřené:", caliberMin, v => caliberMin = v);
                        RenderCalibrationField(body, 16, "Maximum Savee prvku:", realMax, v => realMax = v);
                        RenderCalibrationField(body, 17, "Maximum měřené:", caliberMax, v => caliberMax = v);
                    }));
                    content.CloseComponent();

                    content.OpenComponent<ModalFooter>(18);
                    content.AddAttribute(19, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(20);
                        footer.AddAttribute(21, "Color", Color.Success);
                        footer.AddAttribute(22, "Clicked", EventCallback.Factory.Create(this, CaliberSave));
                        footer.AddAttribute(23, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(24, "Uložit")));
                        footer.CloseComponent();
                        footer.AddMarkupContent(25, "\r\n    ");
                        footer.OpenComponent<Button>(26);
                        footer.AddAttribute(27, "Color", Color.Secondary);
                        // Cancelling only hides the modal. The buffers keep their edits until the
                        // next ShowCalibration reloads them from the node.
                        footer.AddAttribute(28, "Clicked", EventCallback.Factory.Create(this, () => { modalCaliberLux.Hide(); }));
                        footer.AddAttribute(29, "ChildContent", (RenderFragment)(button => button.AddContent(30, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // The captured reference arrives after this render. modalCaliberLux is therefore set
            // only once the luxmeter modal has actually been rendered.
            builder.AddComponentReferenceCapture(31, reference => modalCaliberLux = (Modal)reference);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders one labelled numeric input plus a "-1" button. fieldValue is the value at render
        /// time, and setValue writes the matching calibration buffer. Setting -1 makes a value
        /// negative, and GetClassCard and GetClass treat any negative value as uncalibrated.
        /// </summary>
        private void RenderCalibrationField(RenderTreeBuilder builder, int sequence, string label, int fieldValue, Action<int> setValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Field>(0);
            builder.AddAttribute(1, "Horizontal", true);
            builder.AddAttribute(2, "Padding", Padding.Is3.FromLeft);
            builder.AddAttribute(3, "Margin", Margin.Is1.FromBottom);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<FieldLabel>(5);
                field.AddAttribute(6, "Style", "width:12rem;");
                field.AddAttribute(7, "ChildContent", (RenderFragment)(fieldLabel => fieldLabel.AddContent(8, label)));
                field.CloseComponent();
                field.OpenComponent<FieldBody>(9);
                field.AddAttribute(10, "Padding", Padding.Is2.FromRight);
                field.AddAttribute(11, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenComponent<NumericEdit<int>>(12);
                    // Min -1 lets the input reach the value that marks a bound as unset.
                    body.AddAttribute(13, "Min", -1);
                    body.AddAttribute(14, "Value", fieldValue);
                    // Each edit writes the buffer through setValue. The EventCallback with this as
                    // receiver then rerenders the component.
                    body.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
                    body.CloseComponent();
                }));
                field.CloseComponent();
                field.OpenComponent<Button>(16);
                field.AddAttribute(17, "Color", Color.Primary);
                // Resets just this one buffer to -1.
                field.AddAttribute(18, "Clicked", EventCallback.Factory.Create(this, () => setValue(-1)));
                field.AddAttribute(19, "ChildContent", (RenderFragment)(button => button.AddContent(20, "-1")));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Copies the node's current values into the buffers before subscribing, so the first
        /// render shows saved data.
        /// </summary>
        protected override void OnInitialized()
        {
            nameToSave = false;
            descriptionToSave = false;
            deviceToSave = false;

            value = NodeObject.Value;

            name = NodeObject.Name;
            description = NodeObject.Description;
            device = (int)NodeObject.ConnectedDevice;

            NodeObject.NameChanged += NodeObject_NameChanged;
            NodeObject.DescriptionChanged += NodeObject_DescriptionChanged;
            NodeObject.DeviceChanged += NodeObject_DeviceChanged;
            // Connection changes need only a rerender, so ConnectedChanged and ConnectedLoaded
            // share one handler.
            NodeObject.ConnectedChanged += NodeObject_Changed;
            NodeObject.ConnectedLoaded += NodeObject_Changed;
            NodeObject.PowerChanged += NodeObject_PowerChanged;
            NodeObject.PowerLoaded += NodeObject_PowerLoaded;
            NodeObject.ValueChanged += NodeObject_ValueChanged;
            // ValueLoaded is wired to the PowerLoaded handler, so a finished value change also
            // clears powerChanging.
            NodeObject.ValueLoaded += NodeObject_PowerLoaded;
            NodeObject.CalibrationChanged += NodeObject_CalibrationChanged;

            // Group and floorplan changes affect the tabs and IsInAutoGroup. HAL command events
            // drive the header spinner.
            controlPanel.GroupAdded += ControlPanel_GroupAdded;
            controlPanel.GroupRemoved += ControlPanel_GroupRemoved;
            controlPanel.FloorplanAdded += ControlPanel_FloorplanAdded;
            controlPanel.FloorplanRemoved += ControlPanel_FloorplanRemoved;
            controlPanel.HalCommandAdded += ControlPanel_HalCommandAdded;
            controlPanel.HalCommandStarted += ControlPanel_HalCommandStarted;
            controlPanel.HalCommandFinished += ControlPanel_HalCommandFinished;
        }

        /// <summary>
        /// Runs after every parameter update from the parent and recopies the value, name,
        /// description and device buffers from NodeObject.
        /// </summary>
        protected override void OnParametersSet()
        {
            value = NodeObject.Value;

            name = NodeObject.Name;
            description = NodeObject.Description;
            device = (int)NodeObject.ConnectedDevice;
            StateHasChanged();
        }

        /// <summary>
        /// Scans every group and returns true at the first one with Auto == 1 that contains a node
        /// with the same Id. An empty Groups list gives false.
        /// </summary>
        private bool IsInAutoGroup()
        {
            foreach (Group group in controlPanel.Groups)
            {
                if (group.Auto == 1 && group.Nodes.FindIndex(n => n.Id == NodeObject.Id) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flips the local flag first, then reports the new value.
        /// </summary>
        private void VisibilityChange()
        {
            Visibility = !Visibility;
            VisibilityChanged?.Invoke(NodeObject.Id, Visibility);
        }

        /// <summary>
        /// Writes all four calibration bounds and persists them with a single SaveNode call.
        /// Example: a real range of 0 to 1000 with measured 5 to 980 passes the GetClassCard
        /// checks. Equal or negative bounds would leave the card marked uncalibrated.
        /// </summary>
        private void CaliberSave()
        {
            NodeObject.CalibratedMin = caliberMin;
            NodeObject.CalibratedMax = caliberMax;
            NodeObject.RealMin = realMin;
            NodeObject.RealMax = realMax;
            controlPanel.SaveNode(NodeObject);
            modalCaliberLux.Hide();
        }

        /// <summary>
        /// Card class. Disconnected wins over everything else. A connected luxmeter is uncalibrated
        /// when any bound is negative or when a minimum is not strictly below its maximum. Example:
        /// CalibratedMin 10 and CalibratedMax 10 fail the &gt;= test, so the class is
        /// "card-uncalibrated".
        /// </summary>
        private string GetClassCard()
        {
            if (!NodeObject.Connected)
            {
                return "card-disconnected";
            }
            else
            {
                if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
                {
                    if  (NodeObject.CalibratedMin < 0 || NodeObject.CalibratedMax < 0 || NodeObject.RealMin < 0 || NodeObject.RealMax < 0 || NodeObject.RealMin >= NodeObject.RealMax || NodeObject.CalibratedMin >= NodeObject.CalibratedMax)
                    {
                        return "card-uncalibrated";
                    }
                }
                return "card-connected";
            }
        }

        /// <summary>
        /// Header class, using the same three-way rule as GetClassCard with different class names.
        /// </summary>
        private string GetClass()
        {
            if (!NodeObject.Connected)
            {
                return "gateway-disconnected";
            }
            else
            {
                if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
                {
                    if (NodeObject.CalibratedMin < 0 || NodeObject.CalibratedMax < 0 || NodeObject.RealMin < 0 || NodeObject.RealMax < 0 || NodeObject.RealMin >= NodeObject.RealMax || NodeObject.CalibratedMin >= NodeObject.CalibratedMax)
                    {
                        return "lux-uncalibrated";
                    }
                }
                return "gateway-connected";
            }
        }

        /// <summary>
        /// Loads the buffers from the node before showing the modal, so edits left over from a
        /// cancelled session are discarded.
        /// </summary>
        private void ShowCalibration()
        {
            realMin = NodeObject.RealMin;
            realMax = NodeObject.RealMax;
            caliberMin = NodeObject.CalibratedMin;
            caliberMax = NodeObject.CalibratedMax;
            modalCaliberLux.Show();
        }
        /// <summary>
        /// The pending state takes priority. Otherwise the text follows NodeObject.Power, and any
        /// value other than ON counts as off.
        /// </summary>
        private string GetState()
        {
            if (powerChanging)
            {
                return "Čekám...";
            }
            if (NodeObject.Power == PowerState.ON)
            {
                return "Zapnuto";
            }
            else 
            {
                return "Vypnuto";
            }
        }

        /// <summary>
        /// Returns the groups that contain a node with the same Id. Membership is matched by Id,
        /// not by reference.
        /// </summary>
        private List<Group> GetGroups()
        {
            List<Group> groups = new List<Group>();
            foreach(Group group in controlPanel.Groups)
            {
                if (group.Nodes.Find(n => n.Id == NodeObject.Id) != null)
                {
                    groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>
        /// Floorplan entries wrap a node, so the match goes through n.Node.Id.
        /// </summary>
        private List<Floorplan> GetFloorplans()
        {
            List<Floorplan> floorplans = new List<Floorplan>();
            foreach (Floorplan floorplan in controlPanel.Floorplans)
            {
                if (floorplan.Nodes.Find(n => n.Node.Id == NodeObject.Id) != null)
                {
                    floorplans.Add(floorplan);
                }
            }
            return floorplans;
        }

        void OnSelectedTabChanged(string name)
        {
            selectedTab = name;
        }

        /// <summary>
        /// Stores the slider position only. Nothing is sent until OnValueChanged runs on mouse up.
        /// </summary>
        private void ValueChanged(int value)
        {
            this.value = value;
        }

        /// <summary>
        /// Commits the slider value only when it differs from the node. If the node is OFF, the new
        /// value is stored on the node but no HAL command is sent.
        /// </summary>
        void OnValueChanged()
        {
            if (value != NodeObject.Value)
            {
                NodeObject.Value = value;
                if (NodeObject.Power == PowerState.ON)
                {
                    controlPanel.SetNodeHAL(NodeObject);
                }
            }
        }


        /// <summary>
        /// Sets the node's Power from the switch and always sends it to the HAL. The switch keeps
        /// showing NodeObject.Power, which was just set.
        /// </summary>
        void PowerChanged(bool value)
        {
            if (value)
            {
                NodeObject.Power = PowerState.ON;
            }
            else
            {
                NodeObject.Power = PowerState.OFF;
            }
            controlPanel.SetNodeHAL(NodeObject);
        }

        /// <summary>
        /// Clears a name containing the default text when the field gains focus, so the user starts
        /// from an empty box.
        /// </summary>
        void NameFocused()
        {
            if (name.Contains("Neznámý prvek"))
            {
                name = "";
                nameToSave = true;
            }
        }


        /// <summary>
        /// Commits name, description and device together with one SaveNode call, and hides the
        /// buttons before saving.
        /// </summary>
        void Save()
        {
            NodeObject.Name = name;
            NodeObject.Description = description;
            NodeObject.ConnectedDevice = (Device)device;
            needSave = false;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        /// <summary>
        /// Restores all three buffers from the node and hides the Save and Storno buttons.
        /// </summary>
        void Cancel()
        {
            name = NodeObject.Name;
            description = NodeObject.Description;
            device = (int)NodeObject.ConnectedDevice;
            needSave = false;
            StateHasChanged();
        }

        /// <summary>
        /// Reads the buffer that TextChanged maintains. needSave compares all three fields, so the
        /// buttons stay visible while any one of them differs.
        /// </summary>
        void NameChanged()
        {
            needSave = name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice;
            nameToSave = name != NodeObject.Name;
            StateHasChanged();
        }

        void DescriptionChanged()
        {
            needSave = name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice;   
            descriptionToSave = description != NodeObject.Description;
            StateHasChanged();
        }

        /// <summary>
        /// Applies the selected value to the buffer first, because the comparisons below read the
        /// buffer.
        /// </summary>
        void DeviceChanged(int value)
        {
            device = value;
            needSave = name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice;
            deviceToSave = device != (int)NodeObject.ConnectedDevice;
            StateHasChanged();
        }

        /// <summary>
        /// Per-field counterparts of Cancel and Save. Each touches only one buffer and its pending
        /// flag.
        /// </summary>
        void NameCancel()
        {
            nameToSave = false;
            name = NodeObject.Name;
            StateHasChanged();
        }

        void DescriptionCancel()
        {
            descriptionToSave = false;
            description = NodeObject.Description;
            StateHasChanged();
        }

        void DeviceCancel()
        {
            deviceToSave = false;
            device = (int)NodeObject.ConnectedDevice;
            StateHasChanged();
        }

        /// <summary>
        /// Persists only the name through SaveNode and leaves the other buffers alone.
        /// </summary>
        void NameSave()
        {
            nameToSave = false;
            NodeObject.Name = name;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        void DescriptionSave()
        {
            descriptionToSave = false;
            NodeObject.Description = description;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        void DeviceSave()
        {
            deviceToSave = false;
            NodeObject.ConnectedDevice = (Device)device;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        /// <summary>
        /// Shared by the connection events. The card's status and classes read NodeObject directly,
        /// so a rerender is enough.
        /// </summary>
        void NodeObject_Changed(object sender, EventArgs e)
        {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// A rename reported by the node replaces the name buffer, which discards any unsaved local
        /// edit of the name.
        /// </summary>
        void NodeObject_NameChanged(object sender, EventArgs e)
        {
            nameToSave = false;
            name = NodeObject.Name;
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        void NodeObject_DescriptionChanged(object sender, EventArgs e)
        {
            descriptionToSave = false;
            description = NodeObject.Description;
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Replaces the device buffer with the node's stored device.
        /// </summary>
        void NodeObject_DeviceChanged(object sender, EventArgs e)
        {
            deviceToSave = false;
            device = (int)NodeObject.ConnectedDevice;
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Marks a power change as pending until NodeObject_PowerLoaded clears it.
        /// </summary>
        void NodeObject_PowerChanged(object sender, EventArgs e)
        {
            powerChanging = true;
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Pulls the new value into the slider buffer. A value change is marked pending only when
        /// the node is ON, matching OnValueChanged, which sends to the HAL only in that case.
        /// </summary>
        void NodeObject_ValueChanged(object sender, EventArgs e)
        {
            value = NodeObject.Value;
            if (NodeObject.Power == PowerState.ON)
            {
                powerChanging = true;
            }
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Handles both PowerLoaded and ValueLoaded: clears the pending flag so the controls are
        /// enabled again.
        /// </summary>
        void NodeObject_PowerLoaded(object sender, EventArgs e)
        {
            powerChanging = false;
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        void NodeObject_CalibrationChanged(object sender, EventArgs e)
        {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Group and floorplan handlers only rerender, since GetGroups, GetFloorplans and
        /// IsInAutoGroup read the control panel's lists on each render.
        /// </summary>
        void ControlPanel_GroupAdded(object sender, EventArgs e)
        {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        void ControlPanel_GroupRemoved(object sender, EventArgs e)
        {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        void ControlPanel_FloorplanAdded(object sender, EventArgs e)
        {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        void ControlPanel_FloorplanRemoved(object sender, EventArgs e)
        {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        void ControlPanel_HalCommandAdded(object sender, EventArgs e)
        {
            // The sender is the HalCommand itself. commandName and commandState change only for
            // commands aimed at this node.
            HalCommand item = (HalCommand)sender;
            // Compares the runtime type's simple name before the cast, so only objects whose class
            // is named exactly Node pass. Other commands are ignored.
            if (item.Object.GetType().Name == "Node")
            {
                if (NodeObject.Id == ((Node)item.Object).Id)
                {
                    commandName = item.CommandName;
                    commandState = 1;
                    InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Marks this node's command as executing (state 2).
        /// </summary>
        void ControlPanel_HalCommandStarted(object sender, EventArgs e)
        {
            HalCommand item = (HalCommand)sender;
            if (item.Object.GetType().Name == "Node")
            {
                if (NodeObject.Id == ((Node)item.Object).Id)
                {
                    commandName = item.CommandName;
                    commandState = 2;
                    InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Returns to state 0, which removes the header spinner even though commandName keeps the
        /// finished command's name.
        /// </summary>
        void ControlPanel_HalCommandFinished(object sender, EventArgs e)
        {
            HalCommand item = (HalCommand)sender;
            if (item.Object.GetType().Name == "Node")
            {
                if (NodeObject.Id == ((Node)item.Object).Id)
                {
                    commandName = item.CommandName;
                    commandState = 0;
                    InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Removes every handler added in OnInitialized. Without this, the node and the control
        /// panel would keep references to this component and keep calling its handlers after it
        /// leaves the page.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (NodeObject != null)
            {
                NodeObject.NameChanged -= NodeObject_NameChanged;
                NodeObject.DescriptionChanged -= NodeObject_DescriptionChanged;
                NodeObject.DeviceChanged -= NodeObject_DeviceChanged;
                NodeObject.ConnectedChanged -= NodeObject_Changed;
                NodeObject.ConnectedLoaded -= NodeObject_Changed;
                NodeObject.PowerChanged -= NodeObject_PowerChanged;
                NodeObject.PowerLoaded -= NodeObject_PowerLoaded;
                NodeObject.ValueChanged -= NodeObject_ValueChanged;
                NodeObject.ValueLoaded -= NodeObject_PowerLoaded;
                NodeObject.CalibrationChanged -= NodeObject_CalibrationChanged;

                controlPanel.GroupAdded -= ControlPanel_GroupAdded;
                controlPanel.GroupRemoved -= ControlPanel_GroupRemoved;
                controlPanel.FloorplanAdded -= ControlPanel_FloorplanAdded;
                controlPanel.FloorplanRemoved -= ControlPanel_FloorplanRemoved;
                controlPanel.HalCommandAdded -= ControlPanel_HalCommandAdded;
                controlPanel.HalCommandStarted -= ControlPanel_HalCommandStarted;
                controlPanel.HalCommandFinished -= ControlPanel_HalCommandFinished;
            }
        }
    }
}
