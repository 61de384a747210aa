/*
 * Renders one gateway as a collapsible Blazorise card. The card shows its name, address and
 * connection state, lets the user edit the name, IP address, type and refresh timeout, starts
 * gateway actions through the injected ControlPanel and lists the gateway's nodes. Two modal
 * dialogs sit next to the card, one for deleting the gateway and one for bulk-renaming its nodes.
 * Edits go into private buffer fields, which OnParametersSet, Cancel and Gateway_PropertyChanged
 * reload from GatewayObject; each change handler recomputes needSave by comparing every buffer
 * with the gateway, and Save writes the buffers back and calls ControlPanel.SaveGateway. Actions
 * that wait for a result set showLoader and loaderText to show an overlay, and the matching
 * Gateway event handler clears it and rerenders through InvokeAsync. OnInitialized subscribes to
 * the gateway's and the settings' events and Dispose removes the same handlers, so the two lists
 * must stay paired.
 */
using Rentador.Core;
using JBlazor;
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;

namespace Rentador.Components
{
    /// <summary>
    /// The UI is built by hand with RenderTreeBuilder rather than Razor markup, so every frame
    /// carries a literal sequence number. Blazor diffs renders by these numbers, so a new frame
    /// needs its own unused number, and existing numbers should keep their place so consecutive
    /// renders match frame for frame.
    /// </summary>
    public class GatewayComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// The gateway this card shows and edits; every render, handler and subscription reads it
        /// directly. OnInitialized dereferences it with no null check, so it must be set before the
        /// component initializes.
        /// </summary>
        [Parameter]
        public Gateway GatewayObject { get; set; }
        /// <summary>
        /// Called by the Visibility setter with the gateway and the new visibility, and only when
        /// the value actually changes; it may be left null.
        /// </summary>
        [Parameter]
        public Action<Gateway, bool> OnShow { get; set; }

        /// <summary>
        /// Supplies the gateway operations called from the buttons and
        /// Settings.BlockGatewaysCommunication, which disables most action buttons and whose change
        /// event makes this card rerender.
        /// </summary>
        [Inject]
        private ControlPanel controlPanel { get; set; }
        /// <summary>
        /// Receives every status message this card posts, both when an operation starts and when
        /// its gateway event reports the outcome.
        /// </summary>
        [Inject]
        private NotificationState notificationState { get; set; }

        /// <summary>
        /// True when any edit buffer differs from GatewayObject; it alone decides whether the Save
        /// and Cancel buttons appear next to the name field.
        /// </summary>
        bool needSave;
        /// <summary>
        /// Edit buffer for the name input, written by its TextChanged callback and compared with
        /// GatewayObject.Name by the change handlers.
        /// </summary>
        string name;
        /// <summary>
        /// Set by NameChanged when the name buffer differs from the gateway's name, cleared by
        /// CancelName.
        /// </summary>
        bool nameToSave;
        /// <summary>
        /// Edit buffer for the IP input, kept as text so that any typed string can be held until
        /// Save tries to parse it.
        /// </summary>
        string ip;
        /// <summary>
        /// Set by IpChanged when the IP text differs from the gateway's address text, cleared by
        /// Save after a successful parse and by CancelIp.
        /// </summary>
        bool ipToSave;
        bool loadingNodes;
        /// <summary>
        /// Set by TypeChanged when the selected type differs from the gateway's, cleared by
        /// CancelType.
        /// </summary>
        bool typeToSave;
        /// <summary>
        /// Selected gateway type as the int value of GatewayType; the select offers 0 to 4 and Save
        /// casts the value back to the enum.
        /// </summary>
        int type;
        /// <summary>
        /// Copied from and written back to GatewayObject.ConnectionTimeout and part of the needSave
        /// comparison; no input in this card edits it.
        /// </summary>
        int connectionTimeout;
        /// <summary>
        /// Buffer for the refresh timeout input, whose label gives seconds; PropertyChanged raises
        /// it to a minimum that depends on the type before storing it.
        /// </summary>
        int refreshTimeout;
        /// <summary>
        /// Shows the overlay at the end of the card body; actions that wait for a gateway event set
        /// it, and that event's handler clears it.
        /// </summary>
        bool showLoader;
        /// <summary>
        /// Text shown under the spinner in the overlay, set together with showLoader by each action
        /// that uses the overlay.
        /// </summary>
        string loaderText;
        bool savingInProgress = false;          //FLAG determines if we are already saving - to prevent parameters set after saving, because controlpanel causes set parameters

        Modal modalDeleteGateway;               //modal component for deleting gateway
        Modal modalBulkRename;                  //modal component for bulk rename
        string bulkName = "";                   //pressed masked nodename

        /// <summary>
        /// Backing field that the Collapse reads directly as its Visible attribute.
        /// </summary>
        bool visibility;
        [Parameter]
        public bool Visibility
        {
            get => visibility;
            set
            {
                // This guard means that assigning the same value again, whether from the parent or
                // the header click, does not call OnShow a second time.
                if (visibility != value)
                {
                    visibility = value;
                    // Runs after the field is updated, so OnShow sees the new state. The header
                    // click also goes through this setter, so a user toggle is reported just like
                    // a parameter change.
                    OnShow?.Invoke(GatewayObject, Visibility);
                }
            }
        }

        /// <summary>
        /// Render gateway card and its modal dialogs
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The Accordion wraps a single Collapse; both modals are rendered after it as
            // siblings, outside the card.
            builder.OpenComponent<Accordion>(0);
            builder.AddAttribute(1, "Class", "card-spacing");
            builder.AddAttribute(2, "ChildContent", new RenderFragment(accordion =>
            {
                accordion.OpenComponent<Collapse>(3);
                // The open state comes from the visibility field, which the header click toggles
                // through the Visibility property.
                accordion.AddAttribute(4, "Visible", visibility);
                // The card class follows the live connection state; Gateway_ConnectedChanged
                // rerenders the card when that state flips.
                accordion.AddAttribute(5, "Class", GatewayObject.Connected ? "card-connected" : "card-disconnected");
                accordion.AddAttribute(6, "ChildContent", new RenderFragment(collapse =>
                {
                    RenderHeader(collapse);
                    collapse.AddMarkupContent(39, "\r\n  ");
                    RenderBody(collapse);
                }));
                accordion.CloseComponent();
            }));
            builder.CloseComponent();
            // Sequence numbers jump here because each part owns a fixed range: header 7 to 38,
            // body 40 to 256, delete modal 258 to 304, rename modal 306 to 362. New frames must
            // take numbers that are not used elsewhere in this component.
            builder.AddMarkupContent(257, "\r\n\r\n");
            RenderDeleteModal(builder);
            builder.AddMarkupContent(305, "\r\n\r\n");
            RenderBulkRenameModal(builder);
        }

        /// <summary>
        /// Render card header with gateway name, address and connection state
        /// </summary>
        /// <param name="builder"></param>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CollapseHeader>(7);
            // Toggles through the Visibility property, not the field, so OnShow runs. The
            // EventCallback has this as its receiver, so the card rerenders after the click.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Visibility = !Visibility; }));
            // The header uses its own pair of classes for the same connection state that the card
            // class above reflects.
            builder.AddAttribute(9, "Class", GatewayObject.Connected ? "gateway-connected" : "gateway-disconnected");
            builder.AddAttribute(10, "ChildContent", new RenderFragment(header =>
            {
                header.OpenComponent<Row>(11);
                header.AddAttribute(12, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<Column>(13);
                    row.AddAttribute(14, "ColumnSize", ColumnSize.Is8);
                    row.AddAttribute(15, "ChildContent", new RenderFragment(column =>
                    {
                        column.OpenComponent<Text>(16);
                        column.AddAttribute(17, "Weight", TextWeight.Bold);
                        // Shows the saved name from GatewayObject, not the name buffer, so the
                        // title changes only after Save or a gateway update.
                        column.AddAttribute(18, "ChildContent", new RenderFragment(text => text.AddContent(19, GatewayObject.Name)));
                        column.CloseComponent();
                        column.AddMarkupContent(20, "\r\n     ");
                        column.OpenComponent<Text>(21);
                        column.AddAttribute(22, "ChildContent", new RenderFragment(text =>
                        {
                            text.AddMarkupContent(23, "<b>IP:</b> ");
                            // ToString is called on IPAddress with no null check, so this render
                            // expects the gateway to always carry an address; OnParametersSet and
                            // the change handlers do the same.
                            text.AddContent(24, GatewayObject.IPAddress.ToString());
                            text.AddContent(25, " ");
                            text.AddMarkupContent(26, "<b>Kanál:</b> ");
                            // Channel is shown read-only; nothing in this card edits it.
                            text.AddContent(27, GatewayObject.Channel);
                        }));
                        column.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(28, "\r\n    ");
                    row.OpenComponent<Column>(29);
                    row.AddAttribute(30, "ColumnSize", ColumnSize.Is4);
                    row.AddAttribute(31, "ChildContent", new RenderFragment(column =>
                    {
                        column.OpenComponent<Text>(32);
                        column.AddAttribute(33, "Weight", TextWeight.Bold);
                        column.AddAttribute(34, "Alignment", TextAlignment.Right);
                        column.AddAttribute(35, "Style", "font-size:1.5rem;");
                        // The status colour and the text inside both switch on Connected, so they
                        // change together with the card and header classes.
                        column.AddAttribute(36, "Color", GatewayObject.Connected ? TextColor.Success : TextColor.Danger);
                        column.AddAttribute(37, "ChildContent", new RenderFragment(text => text.AddContent(38, GatewayObject.Connected ? "PŘIPOJENO" : "NEPŘIPOJENO")));
                        column.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                header.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Render card body with gateway properties, actions and nodes
        /// </summary>
        /// <param name="builder"></param>
        private void RenderBody(RenderTreeBuilder builder)
        {
            // The body holds the editable fields, the action buttons, the status-check buttons,
            // the node list and, last, the optional loader overlay.
            builder.OpenComponent<CollapseBody>(40);
            builder.AddAttribute(41, "ChildContent", new RenderFragment(body =>
            {
                //name
                body.OpenComponent<Field>(42);
                // Name row: a label, a TextEdit bound to the name buffer and, only while needSave
                // is true, the Save and Cancel buttons.
                body.AddAttribute(43, "Horizontal", true);
                body.AddAttribute(44, "Padding", Padding.Is3.FromLeft);
                body.AddAttribute(45, "Margin", Margin.Is1.FromBottom);
                body.AddAttribute(46, "ChildContent", new RenderFragment(field =>
                {
                    field.OpenComponent<FieldLabel>(47);
                    field.AddAttribute(48, "Class", "gateway-label");
                    field.AddAttribute(49, "ChildContent", new RenderFragment(label => label.AddMarkupContent(50, "Název:")));
                    field.CloseComponent();
                    field.AddMarkupContent(51, "\r\n    ");
                    field.OpenComponent<FieldBody>(52);
                    field.AddAttribute(53, "Padding", Padding.Is2.FromRight);
                    field.AddAttribute(54, "ChildContent", new RenderFragment(fieldBody =>
                    {
                        fieldBody.OpenComponent<TextEdit>(55);
                        fieldBody.AddAttribute(56, "Class", "gateway-input");
                        fieldBody.AddAttribute(57, "Placeholder", "Název brány...");
                        // NameChanged is attached to both change and key-up events, so needSave,
                        // and with it the Save and Cancel buttons, is recomputed while the user
                        // types and not only when the input commits.
                        fieldBody.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NameChanged));
                        fieldBody.AddAttribute(59, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, NameChanged));
                        fieldBody.AddAttribute(60, "Text", name);
                        // Keeps the name buffer in step with the input; NameChanged compares this
                        // buffer with the gateway's name.
                        fieldBody.AddAttribute(61, "TextChanged", EventCallback.Factory.Create<string>(this, value => name = value));
                        fieldBody.AddAttribute(62, "TextExpression", (Expression<Func<string>>)(() => name));
                        fieldBody.CloseComponent();
                    }));
                    field.CloseComponent();
                    // Save and Cancel appear only beside the name field but act on all buffered
                    // fields: Save writes every buffer back and Cancel reloads every buffer from
                    // the gateway.
                    if (needSave)
                    {
                        field.OpenComponent<Button>(63);
                        field.AddAttribute(64, "Color", Color.Success);
                        // Save and Cancel use the Blazorise Clicked parameter, while the action
                        // buttons further down use raw onclick attributes; both are created with
                        // this as receiver and rerender the card after running.
                        field.AddAttribute(65, "Clicked", EventCallback.Factory.Create(this, Save));
                        field.AddAttribute(66, "Margin", Margin.Is2.FromRight);
                        field.AddAttribute(67, "ChildContent", new RenderFragment(button => button.AddMarkupContent(68, "Uložit")));
                        field.CloseComponent();
                        field.AddMarkupContent(69, "\r\n     ");
                        field.OpenComponent<Button>(70);
                        field.AddAttribute(71, "Color", Color.Secondary);
                        field.AddAttribute(72, "Clicked", EventCallback.Factory.Create(this, Cancel));
                        field.AddAttribute(73, "ChildContent", new RenderFragment(button => button.AddContent(74, "Storno")));
                        field.CloseComponent();
                    }
                }));
                body.CloseComponent();
                body.AddMarkupContent(75, "\r\n   ");

                //ip address
                body.OpenComponent<Field>(76);
                body.AddAttribute(77, "Horizontal", true);
                body.AddAttribute(78, "Padding", Padding.Is3.FromLeft);
                body.AddAttribute(79, "Margin", Margin.Is1.FromBottom);
                body.AddAttribute(80, "ChildContent", new RenderFragment(field =>
                {
                    field.OpenComponent<FieldLabel>(81);
                    field.AddAttribute(82, "Class", "gateway-label");
                    field.AddAttribute(83, "ChildContent", new RenderFragment(label => label.AddContent(84, " IP adresa:")));
                    field.CloseComponent();
                    field.AddMarkupContent(85, "\r\n    ");
                    field.OpenComponent<FieldBody>(86);
                    field.AddAttribute(87, "Padding", Padding.Is2.FromRight);
                    field.AddAttribute(88, "ChildContent", new RenderFragment(fieldBody =>
                    {
                        fieldBody.OpenComponent<TextEdit>(89);
                        fieldBody.AddAttribute(90, "Class", "gateway-input");
                        fieldBody.AddAttribute(91, "Placeholder", "Validní IP...");
                        // The IP input is wired like the name input, so IpChanged recomputes
                        // needSave on every keystroke.
                        fieldBody.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, IpChanged));
                        fieldBody.AddAttribute(93, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, IpChanged));
                        // Shows the buffered text, which may hold an invalid address until Save
                        // tries to parse it.
                        fieldBody.AddAttribute(94, "Text", ip);
                        fieldBody.AddAttribute(95, "TextChanged", EventCallback.Factory.Create<string>(this, value => ip = value));
                        fieldBody.AddAttribute(96, "TextExpression", (Expression<Func<string>>)(() => ip));
                        fieldBody.CloseComponent();
                    }));
                    field.CloseComponent();
                }));
                body.CloseComponent();
                body.AddMarkupContent(97, "\r\n   ");

                //gateway type
                body.OpenComponent<Field>(98);
                body.AddAttribute(99, "Horizontal", true);
                body.AddAttribute(100, "Padding", Padding.Is3.FromLeft);
                body.AddAttribute(101, "Margin", Margin.Is1.FromBottom);
                body.AddAttribute(102, "ChildContent", new RenderFragment(field =>
                {
                    field.OpenComponent<FieldLabel>(103);
                    field.AddAttribute(104, "Class", "gateway-label");
                    field.AddAttribute(105, "ChildContent", new RenderFragment(label => label.AddMarkupContent(106, " Typ brány:")));
                    field.CloseComponent();
                    field.AddMarkupContent(107, "\r\n    ");
                    field.OpenComponent<FieldBody>(108);
                    field.AddAttribute(109, "Padding", Padding.Is2.FromRight);
                    field.AddAttribute(110, "ChildContent", new RenderFragment(fieldBody =>
                    {
                        fieldBody.OpenComponent<Select<int>>(111);
                        fieldBody.AddAttribute(112, "Class", "gateway-input");
                        // The selected value is the int buffer; the item values below are the ones
                        // Save casts to GatewayType.
                        fieldBody.AddAttribute(113, "SelectedValue", type);
                        // There is no separate two-way binding here, so TypeChanged must store the
                        // new value in the buffer itself.
                        fieldBody.AddAttribute(114, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, TypeChanged));
                        // The type select is disabled while the gateway has nodes, so the type can
                        // only be changed on a gateway without nodes.
                        fieldBody.AddAttribute(115, "Disabled", GatewayObject.HasNodes);
                        fieldBody.AddAttribute(116, "ChildContent", new RenderFragment(select =>
                        {
                            select.OpenComponent<SelectItem<int>>(117);
                            // Item values 0 to 4 become GatewayType values through the cast in
                            // Save; adding a type means adding an item with its int value here.
                            select.AddAttribute(118, "Value", 0);
                            select.AddAttribute(119, "ChildContent", new RenderFragment(item => item.AddMarkupContent(120, "Smíšený")));
                            select.CloseComponent();
                            select.AddMarkupContent(121, "\r\n      ");
                            select.OpenComponent<SelectItem<int>>(122);
                            select.AddAttribute(123, "Value", 1);
                            select.AddAttribute(124, "ChildContent", new RenderFragment(item => item.AddContent(125, "Luxmetr")));
                            select.CloseComponent();
                            select.AddMarkupContent(126, "\r\n      ");
                            select.OpenComponent<SelectItem<int>>(127);
                            select.AddAttribute(128, "Value", 2);
                            select.AddAttribute(129, "ChildContent", new RenderFragment(item => item.AddContent(130, "PowerSwitch")));
                            select.CloseComponent();
                            select.AddMarkupContent(131, "\r\n      ");
                            select.OpenComponent<SelectItem<int>>(132);
                            select.AddAttribute(133, "Value", 3);
                            select.AddAttribute(134, "ChildContent", new RenderFragment(item => item.AddContent(135, "DaliBridge")));
                            select.CloseComponent();
                            select.AddMarkupContent(136, "\r\n      ");
                            select.OpenComponent<SelectItem<int>>(137);
                            select.AddAttribute(138, "Value", 4);
                            select.AddAttribute(139, "ChildContent", new RenderFragment(item => item.AddContent(140, "PushButton")));
                            select.CloseComponent();
                        }));
                        fieldBody.CloseComponent();
                    }));
                    field.CloseComponent();
                }));
                body.CloseComponent();
                body.AddMarkupContent(141, "\r\n   ");

                //refresh timeout
                body.OpenComponent<Field>(142);
                body.AddAttribute(143, "Horizontal", true);
                body.AddAttribute(144, "Padding", Padding.Is3.FromLeft);
                body.AddAttribute(145, "Margin", Margin.Is1.FromBottom);
                body.AddAttribute(146, "ChildContent", new RenderFragment(field =>
                {
                    field.OpenComponent<FieldLabel>(147);
                    field.AddAttribute(148, "Style", "width: 12rem;");
                    field.AddAttribute(149, "ChildContent", new RenderFragment(label => label.AddContent(150, " Timeout autorefresh (s):")));
                    field.CloseComponent();
                    field.AddMarkupContent(151, "\r\n    ");
                    field.OpenComponent<FieldBody>(152);
                    field.AddAttribute(153, "Padding", Padding.Is2.FromRight);
                    field.AddAttribute(154, "ChildContent", new RenderFragment(fieldBody =>
                    {
                        fieldBody.OpenComponent<NumericEdit<int>>(155);
                        fieldBody.AddAttribute(156, "Style", "width: 8rem;");
                        fieldBody.AddAttribute(157, "Value", refreshTimeout);
                        // ValueChanged goes to PropertyChanged, which may raise the value before
                        // storing it, so after the rerender the input can show a larger number
                        // than the one typed.
                        fieldBody.AddAttribute(158, "ValueChanged", EventCallback.Factory.Create<int>(this, PropertyChanged));
                        fieldBody.CloseComponent();
                    }));
                    field.CloseComponent();
                }));
                body.CloseComponent();
                body.AddMarkupContent(159, "\r\n   ");
                body.OpenComponent<Divider>(160);
                body.CloseComponent();
                body.AddMarkupContent(161, "\r\n   ");

                //gateway actions
                body.OpenComponent<Button>(162);
                // Disabled whenever the control panel settings block gateway communication. The
                // same flag gates every action and status button in this body except bulk rename;
                // Settings_BlockGatewaysCommunicationChanged rerenders the card when the flag
                // changes.
                body.AddAttribute(163, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                body.AddAttribute(164, "Margin", Margin.Is1.FromBottom);
                body.AddAttribute(165, "Color", Color.Success);
                // LoadBondedNodes shows the overlay, and BondedNodesLoaded hides it when the
                // gateway reports completion.
                body.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadBondedNodes));
                body.AddAttribute(167, "ChildContent", new RenderFragment(button => button.AddMarkupContent(168, "Načíst navázané prvky")));
                body.CloseComponent();
                // The extra buttons depend on the saved GatewayObject.Type, not the type buffer,
                // so choosing another type in the select shows or hides them only after Save.
                if (GatewayObject.Type == GatewayType.Mixed || GatewayObject.Type == GatewayType.Luxmeter)
                {
                    body.OpenComponent<Button>(169);
                    body.AddAttribute(170, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                    body.AddAttribute(171, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                    body.AddAttribute(172, "Color", Color.Warning);
                    // LoadHWPIDNodes sets no loader, so this action shows no overlay.
                    body.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadHWPIDNodes));
                    body.AddAttribute(174, "ChildContent", new RenderFragment(button => button.AddMarkupContent(175, "Načíst HWPID prvků")));
                    body.CloseComponent();
                }
                if (GatewayObject.Type == GatewayType.Luxmeter)
                {
                    body.OpenComponent<Button>(176);
                    body.AddAttribute(177, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                    body.AddAttribute(178, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                    body.AddAttribute(179, "Color", Color.Warning);
                    // GetLuxValues only forwards to the control panel; it sets no loader and posts
                    // no message.
                    body.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GetLuxValues));
                    body.AddAttribute(181, "ChildContent", new RenderFragment(button => button.AddMarkupContent(182, "Načti hodnoty luxmetrů")));
                    body.CloseComponent();
                }
                body.OpenComponent<Button>(183);
                body.AddAttribute(184, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                body.AddAttribute(185, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                body.AddAttribute(186, "Color", Color.Danger);
                // Opens the delete confirmation. modalDeleteGateway is filled by the reference
                // capture in RenderDeleteModal during a render, so it is set by the time this
                // button can be clicked.
                body.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalDeleteGateway.Show(); }));
                body.AddAttribute(188, "ChildContent", new RenderFragment(button => button.AddMarkupContent(189, "Odstranit bránu")));
                body.CloseComponent();
                body.AddMarkupContent(190, "\r\n   ");
                body.OpenComponent<Button>(191);
                body.AddAttribute(192, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                body.AddAttribute(193, "Color", Color.Primary);
                // bulkName is not cleared after a rename, so the modal opens with the last mask
                // already filled in.
                body.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalBulkRename.Show(); }));
                body.AddAttribute(195, "ChildContent", new RenderFragment(button => button.AddMarkupContent(196, "Hromadné přejmenování prvků")));
                body.CloseComponent();
                body.AddMarkupContent(197, "\r\n   ");
                body.OpenComponent<Button>(198);
                body.AddAttribute(199, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                body.AddAttribute(200, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                body.AddAttribute(201, "Color", Color.Primary);
                // Backup shows the overlay; Gateway_BackupSavedToDB posts the completion message
                // and hides it.
                body.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Backup));
                body.AddAttribute(203, "ChildContent", new RenderFragment(button => button.AddMarkupContent(204, "Zálohovat")));
                body.CloseComponent();
                body.AddMarkupContent(205, "\r\n   ");
                body.OpenComponent<Button>(206);
                body.AddAttribute(207, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                body.AddAttribute(208, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                body.AddAttribute(209, "Color", Color.Warning);
                // Restore shows the overlay; Gateway_BackupSavedToDevice and Gateway_RestoreFailed
                // both clear it.
                body.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restore));
                body.AddAttribute(211, "ChildContent", new RenderFragment(button => button.AddContent(212, "Obnovit")));
                body.CloseComponent();
                body.AddMarkupContent(213, "\r\n   ");
                body.OpenComponent<Divider>(214);
                body.CloseComponent();
                body.AddMarkupContent(215, "\r\n   ");

                //status check
                body.OpenComponent<Heading>(216);
                body.AddAttribute(217, "Size", HeadingSize.Is4);
                body.AddAttribute(218, "ChildContent", new RenderFragment(heading => heading.AddMarkupContent(219, "\r\n    Ověření stavu\r\n   ")));
                body.CloseComponent();
                body.AddMarkupContent(220, "\r\n   ");
                body.OpenComponent<Button>(221);
                body.AddAttribute(222, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                body.AddAttribute(223, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                body.AddAttribute(224, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
                body.AddAttribute(225, "Color", Color.Success);
                // PingGateway shows the overlay; Gateway_PingFinished posts the end message and
                // clears it.
                body.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PingGateway));
                body.AddAttribute(227, "ChildContent", new RenderFragment(button => button.AddMarkupContent(228, "Brány")));
                body.CloseComponent();
                body.AddMarkupContent(229, "\r\n   ");
                body.OpenComponent<Button>(230);
                body.AddAttribute(231, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
                body.AddAttribute(232, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
                body.AddAttribute(233, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
                body.AddAttribute(234, "Color", Color.Success);
                // PingNodes shows the overlay the same way. It is cleared by whichever gateway
                // event handler resets showLoader, such as Gateway_PingFinished.
                body.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PingNodes));
                body.AddAttribute(236, "ChildContent", new RenderFragment(button => button.AddMarkupContent(237, "Prvků")));
                body.CloseComponent();
                body.AddMarkupContent(238, "\r\n   ");
                body.OpenComponent<Divider>(239);
                body.CloseComponent();
                body.AddMarkupContent(240, "\r\n   ");

                //nodes
                body.OpenComponent<Heading>(241);
                body.AddAttribute(242, "Size", HeadingSize.Is4);
                body.AddAttribute(243, "ChildContent", new RenderFragment(heading => heading.AddMarkupContent(244, "\r\n    Prvky\r\n   ")));
                body.CloseComponent();
                body.AddMarkupContent(245, "\r\n   ");
                body.OpenComponent<Nodes>(246);
                // Passes the gateway's Nodes collection itself. Gateway_NodeAdded and
                // Gateway_NodeRemoved rerender the card, so the child receives the collection
                // again after each change.
                body.AddAttribute(247, "NodeList", GatewayObject.Nodes);
                body.AddAttribute(248, "Nested", true);
                body.CloseComponent();

                //loader overlay
                if (showLoader)
                {
                    // With position absolute and all four offsets at zero, the overlay covers its
                    // nearest positioned ancestor and dims the body while an action waits for its
                    // completion event.
                    body.OpenElement(249, "div");
                    body.AddAttribute(250, "style", "position:absolute; display:flex; justify-content:center; top:0px; bottom:0px; left:0px; right:0px; background-color:lightgray; opacity:80%;");
                    body.OpenElement(251, "div");
                    body.AddAttribute(252, "style", "display:flex; flex-wrap:wrap; justify-content:center; align-self:flex-start; margin-top:150px;");
                    body.AddMarkupContent(253, "<div class=\"loader-gateway\"></div>\r\n      <div style=\"flex-basis:100%;\"></div>\r\n      ");
                    body.OpenElement(254, "div");
                    body.AddAttribute(255, "style", "color:black;");
                    // AddContent writes loaderText as encoded text, not markup.
                    body.AddContent(256, loaderText);
                    body.CloseElement();
                    body.CloseElement();
                    body.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Render modal dialog for deleting gateway
        /// </summary>
        /// <param name="builder"></param>
        private void RenderDeleteModal(RenderTreeBuilder builder)
        {
            // The delete confirmation stays hidden until modalDeleteGateway.Show is called from
            // the body's delete button.
            builder.OpenComponent<Modal>(258);
            builder.AddAttribute(259, "ChildContent", new RenderFragment(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(260);
                modal.CloseComponent();
                modal.AddMarkupContent(261, "\r\n ");
                modal.OpenComponent<ModalContent>(262);
                modal.AddAttribute(263, "IsCentered", true);
                modal.AddAttribute(264, "ChildContent", new RenderFragment(content =>
                {
                    content.OpenComponent<ModalHeader>(265);
                    content.AddAttribute(266, "ChildContent", new RenderFragment(header =>
                    {
                        header.OpenComponent<ModalTitle>(267);
                        header.AddAttribute(268, "Style", "color:red;");
                        header.AddAttribute(269, "ChildContent", new RenderFragment(title => title.AddMarkupContent(270, "Odstranění brány")));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(271, "\r\n  ");
                    content.OpenComponent<ModalBody>(272);
                    content.AddAttribute(273, "ChildContent", new RenderFragment(modalBody =>
                    {
                        modalBody.OpenComponent<Text>(274);
                        modalBody.AddAttribute(275, "Color", TextColor.Danger);
                        modalBody.AddAttribute(276, "ChildContent", new RenderFragment(text => text.AddMarkupContent(277, "Opravdu chcete odstranit tuto bránu?")));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(278, "\r\n   ");
                        modalBody.OpenComponent<Text>(279);
                        modalBody.AddAttribute(280, "Color", TextColor.Danger);
                        modalBody.AddAttribute(281, "Weight", TextWeight.Bold);
                        modalBody.AddAttribute(282, "ChildContent", new RenderFragment(text => text.AddMarkupContent(283, "Automaticky dojde i k odstranění všech prvků této brány!!!")));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(284, "\r\n   ");
                        modalBody.OpenComponent<Text>(285);
                        modalBody.AddAttribute(286, "Color", TextColor.Danger);
                        modalBody.AddAttribute(287, "Weight", TextWeight.Bold);
                        modalBody.AddAttribute(288, "ChildContent", new RenderFragment(text => text.AddMarkupContent(289, "Prvky budou odstraněny i ze všech skupin a rozložení!!!")));
                        modalBody.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(290, "\r\n  ");
                    content.OpenComponent<ModalFooter>(291);
                    content.AddAttribute(292, "ChildContent", new RenderFragment(footer =>
                    {
                        footer.OpenComponent<Button>(293);
                        footer.AddAttribute(294, "Color", Color.Danger);
                        // The confirm button runs DeleteGateway, which removes the gateway through
                        // the control panel and then hides this modal.
                        footer.AddAttribute(295, "Clicked", EventCallback.Factory.Create(this, DeleteGateway));
                        footer.AddAttribute(296, "ChildContent", new RenderFragment(button => button.AddContent(297, "Odstranit")));
                        footer.CloseComponent();
                        footer.AddMarkupContent(298, "\r\n   ");
                        footer.OpenComponent<Button>(299);
                        footer.AddAttribute(300, "Color", Color.Secondary);
                        footer.AddAttribute(301, "Clicked", EventCallback.Factory.Create(this, () => { modalDeleteGateway.Hide(); }));
                        footer.AddAttribute(302, "ChildContent", new RenderFragment(button => button.AddContent(303, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // Stores the Modal instance in modalDeleteGateway when the component is created. The
            // body button and this modal's own cancel button both use the field, so it is null
            // until the first render completes.
            builder.AddComponentReferenceCapture(304, value => modalDeleteGateway = (Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Render modal dialog for bulk rename of nodes
        /// </summary>
        /// <param name="builder"></param>
        private void RenderBulkRenameModal(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(306);
            // Sets the text colour of the rename dialog's content to black.
            builder.AddAttribute(307, "Style", "color:black;");
            builder.AddAttribute(308, "ChildContent", new RenderFragment(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(309);
                modal.CloseComponent();
                modal.AddMarkupContent(310, "\r\n ");
                modal.OpenComponent<ModalContent>(311);
                modal.AddAttribute(312, "IsCentered", true);
                modal.AddAttribute(313, "ChildContent", new RenderFragment(content =>
                {
                    content.OpenComponent<ModalHeader>(314);
                    content.AddAttribute(315, "ChildContent", new RenderFragment(header =>
                    {
                        header.OpenComponent<ModalTitle>(316);
                        header.AddAttribute(317, "ChildContent", new RenderFragment(title => title.AddMarkupContent(318, "Hromadné přejmenování prvků")));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(319, "\r\n  ");
                    content.OpenComponent<ModalBody>(320);
                    content.AddAttribute(321, "ChildContent", new RenderFragment(modalBody =>
                    {
                        modalBody.OpenComponent<Text>(322);
                        modalBody.AddAttribute(323, "ChildContent", new RenderFragment(text => text.AddMarkupContent(324, "Maska názvu")));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(325, "\r\n   ");
                        modalBody.OpenComponent<TextEdit>(326);
                        modalBody.AddAttribute(327, "Style", "width:100%;");
                        modalBody.AddAttribute(328, "Class", "gateway-input");
                        modalBody.AddAttribute(329, "Placeholder", "Zadej masku");
                        // Text is bound only through TextChanged, with no change handlers;
                        // BulkRenameNodes reads whatever the buffer holds when the rename button
                        // is clicked.
                        modalBody.AddAttribute(330, "Text", bulkName);
                        modalBody.AddAttribute(331, "TextChanged", EventCallback.Factory.Create<string>(this, value => bulkName = value));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(332, "\r\n   ");
                        modalBody.OpenComponent<Text>(333);
                        modalBody.AddAttribute(334, "ChildContent", new RenderFragment(text => text.AddMarkupContent(335, "Možnosti masky:")));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(336, "\r\n   ");
                        modalBody.OpenComponent<Text>(337);
                        // The help lines below describe the placeholders that BulkRenameNodes
                        // substitutes: {NUM} becomes the node's Number, and {TYPE} or {TYPE:...}
                        // becomes a type abbreviation.
                        modalBody.AddAttribute(338, "ChildContent", new RenderFragment(text => text.AddMarkupContent(339, "<b>{NUM}</b> - adresa prvku")));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(340, "\r\n   ");
                        modalBody.OpenComponent<Text>(341);
                        modalBody.AddAttribute(342, "ChildContent", new RenderFragment(text => text.AddMarkupContent(343, "<b>{TYPE}</b> - zkratka typu prvku")));
                        modalBody.CloseComponent();
                        modalBody.AddMarkupContent(344, "\r\n   ");
                        modalBody.OpenComponent<Text>(345);
                        // The order of the six names shown here matches the order in which
                        // BulkRenameNodes assigns them to dictionary keys 1, 0, 2, 3, 4 and -1.
                        modalBody.AddAttribute(346, "ChildContent", new RenderFragment(text => text.AddMarkupContent(347, "<b>{TYPE:PS|LUX|DALI|MDALI|PB|UNKN}</b> - vlastní zkratka typu prvku v pořadí MyIQRF PowerSwitch, MyIQRF Luxmeter, MyIQRF DaliBridge, Microrisc DaliBridge, MyIQRF PushButton, Unknown")));
                        modalBody.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(348, "\r\n  ");
                    content.OpenComponent<ModalFooter>(349);
                    content.AddAttribute(350, "ChildContent", new RenderFragment(footer =>
                    {
                        footer.OpenComponent<Button>(351);
                        footer.AddAttribute(352, "Color", Color.Danger);
                        // BulkRenameNodes renames, saves and closes the dialog itself, so this
                        // button needs no hide call of its own.
                        footer.AddAttribute(353, "Clicked", EventCallback.Factory.Create(this, BulkRenameNodes));
                        footer.AddAttribute(354, "ChildContent", new RenderFragment(button => button.AddMarkupContent(355, "Přejmenovat")));
                        footer.CloseComponent();
                        footer.AddMarkupContent(356, "\r\n   ");
                        footer.OpenComponent<Button>(357);
                        footer.AddAttribute(358, "Color", Color.Secondary);
                        footer.AddAttribute(359, "Clicked", EventCallback.Factory.Create(this, () => { modalBulkRename.Hide(); }));
                        footer.AddAttribute(360, "ChildContent", new RenderFragment(button => button.AddContent(361, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // Stores the rename Modal in modalBulkRename, used by the body button that opens it,
            // by its cancel button and by BulkRenameNodes to close it.
            builder.AddComponentReferenceCapture(362, value => modalBulkRename = (Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Load event handlers
        /// </summary>
        protected override void OnInitialized()
        {
            // The handlers are attached once; Gateways keys each component by its gateway, so
            // GatewayObject stays the same until Dispose detaches them.
            GatewayObject.BondedNodesLoaded += BondedNodesLoaded;
            // Each subscription here has a matching removal in Dispose, so adding or dropping an
            // event means editing both lists.
            GatewayObject.ConnectedChanged += Gateway_ConnectedChanged;
            GatewayObject.GatewaySavedToDB += Gateway_GatewaySavedToDB;
            GatewayObject.PropertyChanged += Gateway_PropertyChanged;
            GatewayObject.NodeAdded += Gateway_NodeAdded;
            GatewayObject.NodeRemoved += Gateway_NodeRemoved;
            GatewayObject.PingFinished += Gateway_PingFinished;
            GatewayObject.BackupSavedToDB += Gateway_BackupSavedToDB;
            GatewayObject.BackupSavedToDevice += Gateway_BackupSavedToDevice;
            GatewayObject.RestoreFailed += Gateway_RestoreFailed;
            // This subscription is on the shared settings object, not the gateway, so Dispose
            // removes it even when GatewayObject is null.
            controlPanel.Settings.BlockGatewaysCommunicationChanged += Settings_BlockGatewaysCommunicationChanged;
        }

        /// <summary>
        /// Load gateway parameters
        /// </summary>
        protected override void OnParametersSet()
        {
            // Runs on every parameter set, not only the first, so each one overwrites all edit
            // buffers with the gateway's current values and drops unsaved edits; needSave is left
            // as it was.
            name = GatewayObject.Name;
            ip = GatewayObject.IPAddress.ToString();
            type = (int)GatewayObject.Type;
            connectionTimeout = GatewayObject.ConnectionTimeout;
            refreshTimeout = GatewayObject.RefreshTimeout;
        }

        /// <summary>
        /// Backup gateway
        /// </summary>
        private void Backup()
        {
            // Posts the start message, shows the overlay and requests a render before handing the
            // gateway to ControlPanel.Backup; the completion handler hides the overlay again.
            notificationState.AddNotification($"Záloha brány {GatewayObject.Name} zahájena.", NotificationStyle.Info, 2000);
            showLoader = true;
            loaderText = "Probíhá záloha brány...";
            StateHasChanged();
            controlPanel.Backup(GatewayObject);
        }

        /// <summary>
        /// Restore gateway
        /// </summary>
        private void Restore()
        {
            // Same pattern as Backup; the restore outcome arrives through
            // Gateway_BackupSavedToDevice or Gateway_RestoreFailed, and both clear showLoader.
            notificationState.AddNotification($"Obnova brány {GatewayObject.Name} zahájena.", NotificationStyle.Info, 2000);
            showLoader = true;
            loaderText = "Probíhá obnova brány...";
            StateHasChanged();
            controlPanel.Restore(GatewayObject);
        }

        /// <summary>
        /// Bulk rename of gateway nodes
        /// </summary>
        private async void BulkRenameNodes()
        {
            // Builds each node's name from bulkName by putting the node Number in place of {NUM}
            // and an abbreviation in place of the type placeholder. The abbreviations come from
            // the dictionary below, keyed by the int value of node.Type, with -1 for the unknown
            // case. The lookup uses the indexer, so a node type with no key throws
            // KeyNotFoundException. An empty mask gives every node an empty name.
            notificationState.AddNotification("Hromadné přejmenování zahájeno", NotificationStyle.Info, 2000);
            await System.Threading.Tasks.Task.Delay(1);                      //waiting for change render of modal dialog

            //create default mask
            var nodeType = new Dictionary<int, string>
            {
                {-1, "UNKN" },
                {0, "LUX" },
                {1, "PS" },
                {2, "DALI" },
                {3, "MDALI" },
                {4, "PB" }
            };

            //renaming with {TYPE:...} type masking, when "{TYPE:" has a closing "}" after it
            if (bulkName.Contains("{TYPE:") && bulkName.IndexOf("}", bulkName.IndexOf("{TYPE:")) > 0)
            {
                // Reached only when "{TYPE:" has a '}' after it. For bulkName "{TYPE:A|B|C|D|E|F}
                // {NUM}", typeStart is 0 and typeEnd is 17, so typeMask is "{TYPE:A|B|C|D|E|F"
                // without its closing brace; the replacement below adds the brace back.
                int typeStart = bulkName.IndexOf("{TYPE:");
                // The search starts at typeStart, so a '}' earlier in the mask, such as the one
                // closing a leading {NUM}, is not taken as the end of the type token.
                int typeEnd = bulkName.IndexOf("}", typeStart);
                string typeMask = bulkName.Substring(typeStart, typeEnd - typeStart);

                //parse {TYPE:...} mask
                var mask = typeMask.Split(':');
                // Only the first {TYPE:...} is parsed, and a plain {TYPE} in the same mask stays
                // as text in this branch. Split on ':' means a ':' inside the custom names cuts
                // mask[1] short, which usually leaves fewer than six names.
                if (mask.Length > 1)
                {
                    var names = mask[1].Split('|');
                    // Exactly six names are required. With any other count, the whole token is
                    // still replaced, but by the default abbreviation, so "{TYPE:X|Y}" renames
                    // with the defaults.
                    if (names.Length == 6)
                    {
                        // names[0] goes to key 1, names[1] to key 0, then keys 2, 3 and 4, and
                        // names[5] to -1. In the example, a node with number 5 and type key 1 is
                        // named "A 5", after {NUM} and then the token have been replaced and the
                        // result trimmed.
                        nodeType[1] = names[0];
                        nodeType[0] = names[1];
                        nodeType[2] = names[2];
                        nodeType[3] = names[3];
                        nodeType[4] = names[4];
                        nodeType[-1] = names[5];
                    }
                }

                //renaming
                foreach (var node in GatewayObject.Nodes)
                    node.Name = bulkName.Replace("{NUM}", node.Number.ToString()).Replace(typeMask + "}", nodeType[(int)node.Type]).Trim();
            }
            else //renaming without type masking
            {
                // This branch handles masks without a whole "{TYPE:...}". It substitutes only the plain {TYPE}
                // placeholder with the default abbreviations. A mask with no placeholders gives
                // every node the same name.
                foreach (var node in GatewayObject.Nodes)
                    node.Name = bulkName.Replace("{NUM}", node.Number.ToString()).Replace("{TYPE}", nodeType[(int)node.Type]).Trim();
            }

            //save bonded nodes
            controlPanel.SaveGateway(GatewayObject);
            // The explicit StateHasChanged is needed because the EventCallback's automatic
            // rerender ran at the await, before the renaming; the close and the new names would
            // otherwise not show.
            modalBulkRename.Hide();
            StateHasChanged();
            notificationState.AddNotification("Hromadné přejmenování ukončeno", NotificationStyle.Success, 2000);
        }

        /// <summary>
        /// Ping gateway
        /// </summary>
        private void PingGateway()
        {
            // No explicit StateHasChanged: the EventCallback created with this as receiver
            // rerenders the card after the handler returns, which shows the overlay.
            notificationState.AddNotification("Ověření stavu brány zahájeno", NotificationStyle.Primary, 2000);
            showLoader = true;
            loaderText = "Probíhá ověření stavu brány ...";
            controlPanel.PingGateway(GatewayObject);
        }

        /// <summary>
        /// Ping nodes of gateway
        /// </summary>
        private void PingNodes()
        {
            // Relies on the same automatic rerender as PingGateway to show the overlay.
            notificationState.AddNotification("Ověření stavu prvků zahájeno", NotificationStyle.Info, 2000);
            showLoader = true;
            loaderText = "Probíhá ověření stavu prvků ...";
            controlPanel.PingNodes(GatewayObject);
        }

        /// <summary>
        /// Saving gateway properties
        /// </summary>
        private void Save()
        {
            // While this flag is true, Gateway_PropertyChanged skips reloading the buffers. If
            // setting Name raised PropertyChanged at once, the handler would otherwise copy the
            // gateway's old ip, type and timeouts into the buffers before they are written back,
            // and those edits would be lost.
            savingInProgress = true;

            // needSave is cleared even when the IP text fails to parse.
            needSave = false;
            GatewayObject.Name = name;
            IPAddress.TryParse(ip, out IPAddress address);
            if (address != null)
            {
                GatewayObject.IPAddress = address;
                ipToSave = false;
            }
            // A type value from the select, 0 to 4, becomes the gateway's enum value here.
            GatewayObject.Type = (GatewayType)type;
            GatewayObject.ConnectionTimeout = connectionTimeout;
            GatewayObject.RefreshTimeout = refreshTimeout;
            // Persists the gateway with every field just written; Gateway_GatewaySavedToDB posts
            // the saved message.
            controlPanel.SaveGateway(GatewayObject);
            StateHasChanged();

            // Cleared only after SaveGateway returns, so PropertyChanged calls made during the
            // save are skipped as well; any later change reloads the buffers normally.
            savingInProgress = false;
        }

        /// <summary>
        /// Loading old value to input
        /// </summary>
        private void Cancel()
        {
            // Reloads all five buffers, not only the name, because this one Cancel button, shown
            // beside the name, stands for every edited field.
            needSave = false;
            name = GatewayObject.Name;
            ip = GatewayObject.IPAddress.ToString();
            type = (int)GatewayObject.Type;
            connectionTimeout = GatewayObject.ConnectionTimeout;
            refreshTimeout = GatewayObject.RefreshTimeout;

            StateHasChanged();
        }

        /// <summary>
        /// OnClick luxvalue button handler
        /// </summary>
        private void GetLuxValues()
        {
            // Only forwards to the control panel; results reach the card, if at all, through the
            // gateway events it subscribes to.
            controlPanel.GetLuxValues(GatewayObject);
        }

        /// <summary>
        /// Single property changed
        /// </summary>
        /// <param name="value"></param>
        private void PropertyChanged(int value)
        {
            //check refresh timeout from def. gateway type and load value
            var multiplier = GatewayObject.Type == GatewayType.Luxmeter ? 1 : 5;
            // The minimum is MinTimeout for a Luxmeter gateway and five times that otherwise. With
            // a MinTimeout of 2, typing 3 stores 10 on a PowerSwitch gateway and 3 on a Luxmeter
            // one. The check uses the saved GatewayObject.Type, not the type buffer.
            refreshTimeout = Math.Max(value, GatewayObject.MinTimeout * multiplier);

            // The same five-field comparison appears in every change handler, so any new editable
            // field must be added to all of them and to Save and Cancel.
            needSave = (GatewayObject.Name != name ||
                GatewayObject.IPAddress.ToString() != ip ||
                type != (int)GatewayObject.Type ||
                connectionTimeout != GatewayObject.ConnectionTimeout ||
                refreshTimeout != GatewayObject.RefreshTimeout);
            StateHasChanged();
        }

        /// <summary>
        /// On name changed 
        /// </summary>
        private void NameChanged()
        {
            // Takes no event data and compares the name buffer, written by the TextChanged
            // callback, with the saved name.
            needSave = GatewayObject.Name != name ||
                GatewayObject.IPAddress.ToString() != ip ||
                type != (int)GatewayObject.Type ||
                connectionTimeout != GatewayObject.ConnectionTimeout ||
                refreshTimeout != GatewayObject.RefreshTimeout;
            // Tracks the name alone, while needSave above covers every field.
            nameToSave = GatewayObject.Name != name;
            StateHasChanged();
        }

        /// <summary>
        /// On ip changed 
        /// </summary>
        private void IpChanged()
        {
            // Compares text forms, so the IP counts as changed whenever the typed text differs
            // from the address's ToString output, even by spacing.
            needSave = GatewayObject.Name != name ||
                GatewayObject.IPAddress.ToString() != ip ||
                type != (int)GatewayObject.Type ||
                connectionTimeout != GatewayObject.ConnectionTimeout ||
                refreshTimeout != GatewayObject.RefreshTimeout;
            // Tracks the IP alone; Save clears it only when the text parses.
            ipToSave = GatewayObject.IPAddress.ToString() != ip;
            StateHasChanged();
        }

        /// <summary>
        /// On gateway type changed 
        /// </summary>
        /// <param name="value"></param>
        private void TypeChanged(int value)
        {
            // Stores the value first, so the comparison below sees the new selection.
            type = value;
            needSave = GatewayObject.Name != name ||
                GatewayObject.IPAddress.ToString() != ip ||
                type != (int)GatewayObject.Type ||
                connectionTimeout != GatewayObject.ConnectionTimeout ||
                refreshTimeout != GatewayObject.RefreshTimeout;
            // Tracks the type alone, while needSave above covers every field.
            typeToSave = (int)GatewayObject.Type != type;
            StateHasChanged();
        }

        /// <summary>
        /// Cancel change text in inputs
        /// </summary>
        private void CancelName()
        {
            // Reverts only the name buffer and its flag; needSave keeps its value.
            name = GatewayObject.Name;
            nameToSave = false;
            StateHasChanged();
        }

        /// <summary>
        /// Loading old value to input
        /// </summary>
        private void CancelIp()
        {
            // Reverts only the IP buffer and its flag; needSave keeps its value.
            ip = GatewayObject.IPAddress.ToString();
            ipToSave = false;
            StateHasChanged();
        }

        /// <summary>
        /// Loading old value to input
        /// </summary>
        private void CancelType()
        {
            // Reverts only the type buffer and its flag, without requesting a render of its own.
            type = (int)GatewayObject.Type;
            typeToSave = false;
        }

        /// <summary>
        /// Delete gateway from configuration
        /// </summary>
        private void DeleteGateway()
        {
            // Removal goes through the control panel; the modal is then hidden through the
            // captured reference.
            controlPanel.RemoveGateway(GatewayObject);
            modalDeleteGateway.Hide();
        }

        /// <summary>
        /// Load bonded nodes
        /// </summary>
        private void LoadBondedNodes()
        {
            // The loader and its text are set before the call, and BondedNodesLoaded clears them
            // when the gateway reports completion.
            showLoader = true;
            loaderText = "Kontroluji nabondované prvky ...";
            controlPanel.LoadBondedNodes(GatewayObject);
            StateHasChanged();
        }

        /// <summary>
        /// on EventHandler to Gateway.LoadBondedNodes() complete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BondedNodesLoaded(object sender, EventArgs e)
        {
            // Hides the overlay started by LoadBondedNodes. The render goes through InvokeAsync
            // because, as a gateway event handler, this can run outside the component's
            // dispatcher.
            showLoader = false;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Load HWPID for all nodes
        /// </summary>
        private void LoadHWPIDNodes()
        {
            // Shows no overlay and does not wait for completion; the render only reflects the
            // state at the time the call returns.
            controlPanel.LoadHWPID(GatewayObject);
            StateHasChanged();
        }

        /// <summary>
        /// GatewayObject.property changed event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_PropertyChanged(object sender, EventArgs e)
        {
            // Skipped while Save runs. At any other time every gateway property change, from any
            // source, reloads all buffers and drops unsaved edits.
            if (!savingInProgress)
            {
                needSave = false;
                name = GatewayObject.Name;
                ip = GatewayObject.IPAddress.ToString();
                type = (int)GatewayObject.Type;
                connectionTimeout = GatewayObject.ConnectionTimeout;
                refreshTimeout = GatewayObject.RefreshTimeout;

                // InvokeAsync moves the render onto the component's dispatcher, so it works even
                // when the gateway raises the event from another thread.
                InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Gateway_ConnectedChanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_ConnectedChanged(object sender, EventArgs e)
        {
            // Reads the sender rather than GatewayObject, so the cast requires the event to come
            // from a Gateway.
            var gateway = (Gateway)sender;
            if (gateway.Connected)
                notificationState.AddNotification($"Brána {gateway.Name} připojena", NotificationStyle.Success, 2000);
            else
                notificationState.AddNotification($"Brána {gateway.Name} odpojena", NotificationStyle.Danger, 2000);
            // Rerenders so the card and header classes and the status text follow the new
            // connection state.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_GatewaySavedToDB event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_GatewaySavedToDB(object sender, EventArgs e)
        {
            // Posted for every save of the gateway, including the one made by BulkRenameNodes.
            var gateway = (Gateway)sender;
            notificationState.AddNotification($"Brána {gateway.Name} uložena", NotificationStyle.Success, 2000);
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_PingFinished event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_PingFinished(object sender, EventArgs e)
        {
            // Clears the overlay set by the ping buttons and posts the end message.
            notificationState.AddNotification($"Ověření stavu ukončeno", NotificationStyle.Success, 2000);
            showLoader = false;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_NodeAdded event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_NodeAdded(object sender, EventArgs e)
        {
            // Only rerenders, so the Nodes child receives the gateway's collection again with the
            // new entry.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_NodeRemoved event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_NodeRemoved(object sender, EventArgs e)
        {
            // Only rerenders, so the Nodes child receives the gateway's collection again without
            // the removed entry.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Settings_BlockGatewaysCommunicationChanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Settings_BlockGatewaysCommunicationChanged(object sender, EventArgs e)
        {
            // Rerenders so the Disabled attributes of the action buttons pick up the new
            // BlockGatewaysCommunication value.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_BackupSavedToDB event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_BackupSavedToDB(object sender, EventArgs e)
        {
            // Ends the overlay started by Backup.
            notificationState.AddNotification($"Záloha brány {GatewayObject.Name} dokončena.", NotificationStyle.Success, 2000);
            showLoader = false;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_BackupSavedToDevice event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_BackupSavedToDevice(object sender, EventArgs e)
        {
            // Clears the overlay, which Restore started.
            notificationState.AddNotification($"Obnova brány {GatewayObject.Name} dokončena.", NotificationStyle.Success, 2000);
            showLoader = false;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Gateway_RestoreFailed event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Gateway_RestoreFailed(object sender, EventArgs e)
        {
            // Clears the overlay, which Restore started, and posts a danger-style message.
            notificationState.AddNotification($"Obnova brány {GatewayObject.Name} selhala.", NotificationStyle.Danger, 2000);
            showLoader = false;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// free handlers to gateway object, prevent memory leak
        /// https://docs.microsoft.com/en-us/dotnet/standard/events/how-to-subscribe-to-and-unsubscribe-from-events
        /// </summary>
        void IDisposable.Dispose()
        {
            // Blazor calls Dispose when the card leaves the render tree. The null check guards
            // only the gateway subscriptions; each removal mirrors an addition in OnInitialized.
            if (GatewayObject != null)
            {
                GatewayObject.BondedNodesLoaded -= BondedNodesLoaded;
                GatewayObject.ConnectedChanged -= Gateway_ConnectedChanged;
                GatewayObject.GatewaySavedToDB -= Gateway_GatewaySavedToDB;
                GatewayObject.PropertyChanged -= Gateway_PropertyChanged;
                GatewayObject.NodeAdded -= Gateway_NodeAdded;
                GatewayObject.NodeRemoved -= Gateway_NodeRemoved;
                GatewayObject.PingFinished -= Gateway_PingFinished;
                GatewayObject.BackupSavedToDB -= Gateway_BackupSavedToDB;
                GatewayObject.BackupSavedToDevice -= Gateway_BackupSavedToDevice;
                GatewayObject.RestoreFailed -= Gateway_RestoreFailed;
            }

            // Removed in every case through the injected controlPanel, matching the settings
            // subscription in OnInitialized.
            controlPanel.Settings.BlockGatewaysCommunicationChanged -= Settings_BlockGatewaysCommunicationChanged;
        }
    }
}
