/*
 * Draws one device placed on a floor plan as a marker at an absolute position. It turns mouse and
 * touch gestures on the marker into one of three actions: moving its plan location, toggling its
 * power, or changing its value, with changes sent through the control panel. BuildRenderTree picks
 * the lux-sensor or light branch, and then a sub-branch from edit mode, press state, a pending
 * power change, connection and power. Small helpers emit labels, icons, event handlers and the
 * wide drag overlay. The press, move and release handlers share isMouseDown, mousePoint,
 * mousePointStart, moved, value and drawLocation, so a gesture must begin with a press before
 * moves and the release take effect. OnInitialized subscribes to the node and location events and
 * Dispose removes those subscriptions; each event re-renders through InvokeAsync.
 */
using System;
using System.Drawing;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;

namespace Rentador.Components
{
    public class NodeLocationComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Lists several cursor declarations so the browser keeps the last one it supports; it is
        /// appended only to styles used in edit mode.
        /// </summary>
        private const string GrabCursor = "cursor: move; cursor: grab; cursor: -moz-grab; cursor: -webkit-grab;";
        /// <summary>
        /// Appended to lit dimmable lights and to lit non-plug lights, never to sensors or to
        /// lights that are off.
        /// </summary>
        private const string Glow = "-webkit-box-shadow: 0px 0px 18px 22px yellow; -moz-box-shadow: 0px 0px 18px 22px yellow; box-shadow: 0px 0px 18px 22px yellow;";

        Logger logger = LogManager.GetCurrentClassLogger();

        [Inject]
        private JBlazor.NotificationState notificationState { get; set; }

        [Inject]
        private Core.ControlPanel controlPanel { get; set; }

        [Parameter]
        public Core.NodeLocation NodeLocationObject { get; set; }

        /// <summary>
        /// Pixel origin that GetTop and GetLeft add to the scaled location.
        /// </summary>
        [Parameter]
        public PointF CenterPoint { get; set; }

        /// <summary>
        /// Set by PowerChanged and cleared by PowerLoaded. While it is set, a light outside edit
        /// mode is drawn gray with a wait cursor and has no press handlers, so it ignores input
        /// until the new state loads. Sensors do not check it.
        /// </summary>
        private bool powerChanging = false;
        /// <summary>
        /// Local copy of the node's value. In normal mode a horizontal drag steps it before
        /// anything is written to the node, and the release commits it.
        /// </summary>
        private int value;

        /// <summary>
        /// True once a drag has stepped value during the current press; every release resets it, so
        /// the next plain tap can toggle power again.
        /// </summary>
        private bool moved = false;
        /// <summary>
        /// True between a primary-button or touch press and its release; it selects the
        /// drag-overlay rendering and gates both move handlers.
        /// </summary>
        private bool isMouseDown = false;
        /// <summary>
        /// Last pointer position seen, in screen coordinates; move handlers compare against it
        /// before overwriting it.
        /// </summary>
        private PointF mousePoint;
        /// <summary>
        /// Screen position where the press began. In normal mode it is reset after each value step,
        /// so the next step is measured from there.
        /// </summary>
        private PointF mousePointStart;
        /// <summary>
        /// Plan location times Scale, in pixels relative to CenterPoint. Edit drags move it
        /// directly so the marker follows the pointer before the stored location changes.
        /// </summary>
        private PointF drawLocation;

        /// <summary>
        /// Pixels per plan unit. Edit-mode releases divide pointer travel by it, so zero would
        /// produce infinite coordinates.
        /// </summary>
        [Parameter]
        public float Scale { get; set; }

        [Parameter]
        public bool EditMode { get; set; }

        [Parameter]
        public bool ShowLabel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Ralrorex_Luxmeter nodes are drawn as light-level sensors, and every other type as
            // a switchable light or socket.
            if (NodeLocationObject.Node.Type == Core.NodeType.Ralrorex_Luxmeter)
            {
                BuildLuxSensor(builder);
            }
            else
            {
                BuildLight(builder);
            }
        }

        /// <summary>
        /// Places the sensor box 40 px left of and 20 px above the computed point, while lights use
        /// 25 px on both axes. In edit mode the box is gray and draggable. Otherwise it shows a
        /// reading in lux only when the sensor is both on and connected, and a dashed orange
        /// placeholder in every other case.
        /// </summary>
        void BuildLuxSensor(RenderTreeBuilder builder)
        {
            var node = NodeLocationObject.Node;

            if (EditMode)
            {
                if (isMouseDown)
                {
                    // handleRelease is false, so only the inner node's own release handlers end
                    // the press; releasing over the overlay outside the node does not.
                    OpenDragArea(builder, 0, 285, 270, 570, 540, false);
                    OpenNode(builder, 8, "background-color: lightgray; " + GrabCursor, "floorplan-lux");
                    builder.AddMarkupContent(23, "<span>----</span>");
                    builder.CloseElement();
                    // The first CloseElement closes the node and the second closes the overlay,
                    // which OpenDragArea leaves open for its caller.
                    builder.CloseElement();
                    return;
                }

                AddLabel(builder, 24, "black", "lightgray");
                OpenNode(builder, 30, $"top: {GetTop() - 20}px; left: {GetLeft() - 40}px; background-color: lightgray; " + GrabCursor, "floorplan-lux");
                builder.AddMarkupContent(45, "<span>----</span>");
                builder.CloseElement();
                return;
            }

            if (node.Power == Core.PowerState.ON && node.Connected)
            {
                if (ShowLabel)
                {
                    AddLabel(builder, 46, "black", "yellow");
                }
                // A powered, connected sensor that is not calibrated still shows its reading, but
                // on orange instead of yellow.
                var background = node.IsCalibrated ? "yellow" : "orange";
                OpenNode(builder, 51, $"left: {GetLeft() - 40}px; top: {GetTop() - 20}px; background-color: {background}; color: black; cursor: pointer;", "floorplan-lux");
                builder.OpenElement(66, "span");
                builder.OpenElement(67, "span");
                builder.AddContent(68, node.Value);
                builder.CloseElement();
                builder.AddMarkupContent(69, "<span style=\"margin-left:0.2rem;\">lx</span>");
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            if (ShowLabel)
            {
                AddLabel(builder, 70, "black", "orange");
            }
            OpenNode(builder, 75, $"left: {GetLeft() - 40}px; top: {GetTop() - 20}px; background-color: orange; color: whitesmoke; cursor: pointer;", "floorplan-lux");
            builder.AddMarkupContent(90, "<span>----</span>");
            builder.CloseElement();
        }

        /// <summary>
        /// Picks one branch in a fixed order: edit mode, pending power change, disconnected, on,
        /// off. The first match returns, so a disconnected light in edit mode is still drawn gray
        /// and draggable. Only Microrisc_DaliBridge nodes count as dimmable: they show the numeric
        /// value instead of an icon, and only they get the drag overlay outside edit mode.
        /// </summary>
        void BuildLight(RenderTreeBuilder builder)
        {
            var node = NodeLocationObject.Node;
            var isDimmable = node.Type == Core.NodeType.Microrisc_DaliBridge;

            if (EditMode)
            {
                if (isMouseDown)
                {
                    // The overlay's left edge is GetLeft() - 275, and its 250 px padding brings
                    // the inner node to GetLeft() - 25, the same spot the unpressed light uses, so
                    // the marker does not jump when pressed.
                    OpenDragArea(builder, 91, 275, 275, 550, 550, false);
                    OpenNode(builder, 99, "background-color: lightgray; " + GrabCursor, "floorplan-light");
                    AddIcon(builder, 114, GetIconName());
                    builder.CloseElement();
                    builder.CloseElement();
                    return;
                }

                AddLabel(builder, 116, "black", "lightgray");
                OpenNode(builder, 122, $"top: {GetTop() - 25}px; left: {GetLeft() - 25}px; background-color: lightgray; " + GrabCursor, "floorplan-light");
                AddIcon(builder, 137, GetIconName());
                builder.CloseElement();
                return;
            }

            if (powerChanging)
            {
                if (ShowLabel)
                {
                    AddLabel(builder, 139, "black", "lightgray");
                }
                // Built inline instead of with OpenNode, so no press or release handlers are
                // attached. SuppressEvent still stops propagation and the default action of those
                // events, so a press here does not reach elements behind the marker.
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "style", $"left: {GetLeft() - 25}px; top: {GetTop() - 25}px; background-color: lightgray; cursor:wait;");
                builder.AddAttribute(146, "class", "floorplan-light");
                SuppressEvent(builder, 147, "onmousedown");
                SuppressEvent(builder, 149, "ontouchstart");
                SuppressEvent(builder, 151, "onmouseup");
                SuppressEvent(builder, 153, "ontouchend");
                if (isDimmable)
                {
                    builder.OpenElement(155, "span");
                    builder.AddContent(156, value);
                    builder.CloseElement();
                }
                else
                {
                    AddIcon(builder, 157, GetIconName());
                }
                builder.CloseElement();
                return;
            }

            // Disconnection is tested after the pending-power check, so a light waiting for a
            // power result shows the wait state even if it is also disconnected.
            if (!node.Connected)
            {
                if (ShowLabel)
                {
                    AddLabel(builder, 159, "black", "orange");
                }
                OpenNode(builder, 164, $"left: {GetLeft() - 25}px; top: {GetTop() - 25}px; background-color: orange; cursor: pointer;", "floorplan-light");
                AddIcon(builder, 179, "fas fa-exclamation");
                builder.CloseElement();
                return;
            }

            if (node.Power == Core.PowerState.ON)
            {
                if (isDimmable)
                {
                    if (isMouseDown)
                    {
                        // handleRelease is true here, so a release anywhere over the overlay, not
                        // only on the node, commits the dragged value.
                        OpenDragArea(builder, 181, 275, 275, 550, 550, true);
                        OpenNode(builder, 195, "background-color: lime; color:black; cursor: pointer; " + Glow, "floorplan-light");
                        builder.OpenElement(210, "span");
                        builder.AddContent(211, value);
                        // The three CloseElement calls close the span, the node and the overlay in
                        // that order. The popup is then emitted as a sibling, and its z-index of
                        // 1002 lifts it above the overlay's 1000.
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        AddValuePopup(builder, 213, "black", "lime");
                        return;
                    }

                    if (ShowLabel)
                    {
                        AddLabel(builder, 220, "black", "lime");
                    }
                    OpenNode(builder, 225, $"left: {GetLeft() - 25}px; top: {GetTop() - 25}px; background-color: lime; color:black; cursor: pointer; " + Glow, "floorplan-light");
                    builder.OpenElement(240, "span");
                    builder.AddContent(241, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    return;
                }

                if (ShowLabel)
                {
                    AddLabel(builder, 242, "black", "lime");
                }
                // Plugs get the lime background but no glow.
                var glow = node.ConnectedDevice != Core.Device.PLUG ? Glow : "";
                OpenNode(builder, 247, $"left: {GetLeft() - 25}px; top: {GetTop() - 25}px; background-color: lime; color:yellow;text-shadow: -1px 0 black, 0 1px black, 1px 0 black, 0 -1px black; cursor: pointer; " + glow, "floorplan-light");
                AddIcon(builder, 262, GetIconName());
                builder.CloseElement();
                return;
            }

            if (isDimmable)
            {
                if (isMouseDown)
                {
                    OpenDragArea(builder, 264, 275, 275, 550, 550, true);
                    OpenNode(builder, 278, "background-color: orangered; color:whitesmoke; cursor: pointer;", "floorplan-light");
                    builder.OpenElement(293, "span");
                    builder.AddContent(294, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    AddValuePopup(builder, 296, "whitesmoke", "orangered");
                    return;
                }

                if (ShowLabel)
                {
                    AddLabel(builder, 303, "whitesmoke", "orangered");
                }
                OpenNode(builder, 308, $"left: {GetLeft() - 25}px; top: {GetTop() - 25}px; background-color: orangered; color: whitesmoke; cursor: pointer;", "floorplan-light");
                builder.OpenElement(323, "span");
                builder.AddContent(324, value);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            if (ShowLabel)
            {
                // A null color makes AddLabel emit no color declaration, so the label text
                // inherits its color.
                AddLabel(builder, 325, null, "orangered");
            }
            OpenNode(builder, 330, $"left: {GetLeft() - 25}px; top: {GetTop() - 25}px; background-color: orangered; cursor: pointer;", "floorplan-light");
            AddIcon(builder, 345, GetIconName());
            builder.CloseElement();
        }

        string GetIconName()
        {
            return NodeLocationObject.Node.ConnectedDevice == Core.Device.PLUG ? "fas fa-plug" : "fa-lightbulb";
        }

        /// <summary>
        /// Uses sequence through sequence + 4. The 200 px wide box starts 100 px left of the point
        /// and 60 px above it, so the name is centered horizontally over the marker.
        /// </summary>
        void AddLabel(RenderTreeBuilder builder, int sequence, string color, string background)
        {
            var colorStyle = color != null ? "color: " + color + "; " : "";
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "style", $"position: absolute; {colorStyle}top: {GetTop() - 60}px; left: {GetLeft() - 100}px; height: 30px; width: 200px; text-align: center;");
            builder.OpenElement(sequence + 2, "span");
            builder.AddAttribute(sequence + 3, "style", $"background-color: {background}; border: 1px solid black; padding:3px;");
            builder.AddContent(sequence + 4, NodeLocationObject.Node.Name);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence through sequence + 6. It shows the local value between minus and plus
        /// signs at the label's position while a dimmable light is being dragged.
        /// </summary>
        void AddValuePopup(RenderTreeBuilder builder, int sequence, string color, string background)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "style", $"position:absolute; display:flex; color:{color}; top: {GetTop() - 60}px; left: {GetLeft() - 100}px; height: 30px; width: 200px; justify-content: center; z-index:1002;");
            builder.OpenElement(sequence + 2, "span");
            builder.AddAttribute(sequence + 3, "style", $"align-self: center; background-color: {background}; padding: 3px; border: 2px solid black; border-radius: 3px;");
            builder.AddMarkupContent(sequence + 4, " - ");
            builder.AddContent(sequence + 5, value);
            builder.AddMarkupContent(sequence + 6, " + ");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence and sequence + 1, and passes the CSS class string as the Blazorise Icon's
        /// Name parameter.
        /// </summary>
        void AddIcon(RenderTreeBuilder builder, int sequence, object name)
        {
            builder.OpenComponent<Blazorise.Icon>(sequence);
            builder.AddAttribute(sequence + 1, "Name", name);
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens an absolutely positioned div with z-index 1000 and 250 px padding that captures
        /// move events over a wide area during a press, and leaves it open for the caller to fill
        /// and close. It uses sequence through sequence + 7, or through sequence + 13 when
        /// handleRelease also attaches release handlers, so the caller's next sequence must start
        /// past that range.
        /// </summary>
        void OpenDragArea(RenderTreeBuilder builder, int sequence, int offsetX, int offsetY, int width, int height, bool handleRelease)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "style", $"position:absolute; left: {GetLeft() - offsetX}px; top: {GetTop() - offsetY}px; height: {height}px; width:{width}px; padding:250px; z-index: 1000;");
            AddHandler<MouseEventArgs>(builder, sequence + 2, "onmousemove", Node_OnMouseMove);
            AddHandler<TouchEventArgs>(builder, sequence + 5, "ontouchmove", Node_OnTouchMove);
            if (handleRelease)
            {
                AddHandler<MouseEventArgs>(builder, sequence + 8, "onmouseup", Node_OnMouseUp);
                AddHandler<TouchEventArgs>(builder, sequence + 11, "ontouchend", Node_OnTouchEnd);
            }
        }

        /// <summary>
        /// Opens the marker div with mouse and touch press and release handlers and leaves it open.
        /// It uses sequence through sequence + 14, which is why callers place the content at
        /// sequence + 15 or later.
        /// </summary>
        void OpenNode(RenderTreeBuilder builder, int sequence, string style, string cssClass)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "style", style);
            builder.AddAttribute(sequence + 2, "class", cssClass);
            AddHandler<MouseEventArgs>(builder, sequence + 3, "onmousedown", Node_OnMouseDown);
            AddHandler<TouchEventArgs>(builder, sequence + 6, "ontouchstart", Node_OnTouchStart);
            AddHandler<MouseEventArgs>(builder, sequence + 9, "onmouseup", Node_OnMouseUp);
            AddHandler<TouchEventArgs>(builder, sequence + 12, "ontouchend", Node_OnTouchEnd);
        }

        /// <summary>
        /// Takes three sequence numbers per event: the callback at sequence, then stop-propagation
        /// and prevent-default at sequence + 1 and + 2. Preventing the default keeps the browser
        /// from acting on the gesture itself, such as scrolling on touch.
        /// </summary>
        void AddHandler<T>(RenderTreeBuilder builder, int sequence, string eventName, Action<T> handler)
        {
            builder.AddAttribute(sequence, eventName, EventCallback.Factory.Create<T>(this, handler));
            SuppressEvent(builder, sequence + 1, eventName);
        }

        void SuppressEvent(RenderTreeBuilder builder, int sequence, string eventName)
        {
            builder.AddEventStopPropagationAttribute(sequence, eventName, true);
            builder.AddEventPreventDefaultAttribute(sequence + 1, eventName, true);
        }

        /// <summary>
        /// Seeds value and drawLocation from the node before the first render, then subscribes
        /// once. Dispose removes exactly these handlers, so any handler added here must also be
        /// removed there.
        /// </summary>
        protected override void OnInitialized()
        {
            value = NodeLocationObject.Node.Value;
            drawLocation = new PointF(NodeLocationObject.Location.X * this.Scale, NodeLocationObject.Location.Y * this.Scale);

            NodeLocationObject.Node.NameChanged += Node_NameChanged;
            NodeLocationObject.Node.DescriptionChanged += Node_DescriptionChanged;
            NodeLocationObject.Node.DeviceChanged += Node_DeviceChanged;
            NodeLocationObject.Node.ConnectedChanged += Node_Changed;
            NodeLocationObject.Node.ConnectedLoaded += Node_Changed;
            NodeLocationObject.Node.PowerChanged += Node_PowerChanged;
            NodeLocationObject.Node.PowerLoaded += Node_PowerLoaded;
            NodeLocationObject.Node.ValueChanged += Node_ValueChanged;
            NodeLocationObject.Node.ValueLoaded += Node_ValueLoaded;
            NodeLocationObject.LocationChanged += NodeLocation_LocationChanged;
        }

        /// <summary>
        /// Returns true when any group whose Auto equals 1 lists a node with the same Id. With no
        /// groups, or none automatic, it returns false and manual control is allowed. Releases call
        /// it each time, so a membership change takes effect on the next tap.
        /// </summary>
        bool IsInAutoGroup()
        {
            foreach (var g in controlPanel.Groups)
            {
                if (g.Auto == 1)
                {
                    if (g.Nodes.FindIndex((n) => n.Id == NodeLocationObject.Node.Id) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Recomputes drawLocation so a new Scale or location object repositions the marker. This
        /// also replaces any edit-drag offset that has not yet been saved by a release.
        /// </summary>
        protected override void OnParametersSet()
        {
            drawLocation = new PointF(NodeLocationObject.Location.X * this.Scale, NodeLocationObject.Location.Y * this.Scale);
            this.StateHasChanged();
        }

        string GetStyle()
        {
            switch (NodeLocationObject.Node.Type)
            {
                case Core.NodeType.Ralrorex_Luxmeter:
                    return "floorplan-lux";
                default:
                    return "floorplan-light";
            }
        }
        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer with ties to even: a CenterPoint.Y of 200
        /// plus a drawLocation.Y of 30.5 gives 230.5, which becomes 230.
        /// </summary>
        int GetTop()
        {
            return Convert.ToInt32(CenterPoint.Y + drawLocation.Y);
        }
        int GetLeft()
        {
            return Convert.ToInt32(CenterPoint.X + drawLocation.X);
        }

        void Node_OnClick(EventArgs e)
        {
            switch (NodeLocationObject.Node.Type)
            {
                case Core.NodeType.Ralrorex_Luxmeter:
                    break;

                default:

                    if (IsInAutoGroup())
                    {
                        notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", NotificationStyle.Warning, 2000);
                    }
                    else
                    {
                        if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                        {
                            NodeLocationObject.Node.Power = Core.PowerState.OFF;
                        }
                        else
                        {
                            NodeLocationObject.Node.Power = Core.PowerState.ON;
                        }
                        controlPanel.SetNodeHAL(NodeLocationObject.Node);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only the primary button (0) starts a press; any other button clears isMouseDown. Both
        /// points record screen coordinates, which the move and release handlers compare.
        /// </summary>
        void Node_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = e.Button == 0;
            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        /// <summary>
        /// Any touch starts a press, using the first touch point's screen coordinates.
        /// </summary>
        void Node_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        void Node_OnMouseUp(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
        {
            // Only a release of the primary button ends the press. Another button leaves
            // isMouseDown as it was. A release with no press active does nothing.
            bool pressed = isMouseDown;
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;

            if (pressed && !isMouseDown)
            {
                if (EditMode)
                {
                    // Total pointer travel since the press, divided by Scale, converts pixels back
                    // to plan units. With Scale 2, a press at X 100 released after moving to X 140
                    // adds (140 - 100) / 2 = 20 to Location.X.
                    NodeLocationObject.Location = new PointF(
                        Convert.ToSingle(NodeLocationObject.Location.X - ((mousePointStart.X - mousePoint.X) / this.Scale)),
                        Convert.ToSingle(NodeLocationObject.Location.Y - ((mousePointStart.Y - mousePoint.Y) / this.Scale)));
                }
                else
                {
                    // Outside edit mode the release acts by node type. Sensors ignore it, and
                    // members of an automatic group get only a warning notification, with no
                    // change sent.
                    switch (NodeLocationObject.Node.Type)
                    {
                        case Core.NodeType.Microrisc_DaliBridge:
                            if (IsInAutoGroup())
                            {
                                notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", NotificationStyle.Warning, 2000);
                            }
                            else
                            {
                                // A release with the value unchanged and no drag step counts as a
                                // tap and toggles power. Otherwise the dragged value is committed
                                // but sent only if the light is on, so dimming a light that is off
                                // stores the value without switching it on.
                                if (NodeLocationObject.Node.Value == value && !moved)
                                {
                                    if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                                    {
                                        NodeLocationObject.Node.Power = Core.PowerState.OFF;
                                    }
                                    else
                                    {
                                        NodeLocationObject.Node.Power = Core.PowerState.ON;
                                    }
                                    controlPanel.SetNodeHAL(NodeLocationObject.Node);
                                }
                                else
                                {
                                    NodeLocationObject.Node.Value = value;
                                    if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                                    {
                                        controlPanel.SetNodeHAL(NodeLocationObject.Node);
                                    }
                                }
                            }
                            

                            break;

                        case Core.NodeType.Ralrorex_Luxmeter:
                            break;

                        default:

                            if (IsInAutoGroup())
                            {
                                notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", NotificationStyle.Warning, 2000);
                            }
                            else
                            {
                                if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                                {
                                    NodeLocationObject.Node.Power = Core.PowerState.OFF;
                                }
                                else
                                {
                                    NodeLocationObject.Node.Power = Core.PowerState.ON;
                                }
                                controlPanel.SetNodeHAL(NodeLocationObject.Node);
                            }
                            break;
                    }
                }
            }
            moved = false;
        }

        /// <summary>
        /// Performs the same release handling as Node_OnMouseUp, but ends the press without
        /// checking a button or whether a press was active.
        /// </summary>
        void Node_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;

            if (!isMouseDown)
            {
                if (EditMode)
                {
                    NodeLocationObject.Location = new PointF(
                        Convert.ToSingle(NodeLocationObject.Location.X - ((mousePointStart.X - mousePoint.X) / this.Scale)),
                        Convert.ToSingle(NodeLocationObject.Location.Y - ((mousePointStart.Y - mousePoint.Y) / this.Scale)));
                }
                else
                {
                    switch (NodeLocationObject.Node.Type)
                    {
                        case Core.NodeType.Microrisc_DaliBridge:

                            if (IsInAutoGroup())
                            {
                                notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", NotificationStyle.Warning, 2000);
                            }
                            else
                            {
                                if (NodeLocationObject.Node.Value == value && !moved)
                                {
                                    if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                                    {
                                        NodeLocationObject.Node.Power = Core.PowerState.OFF;
                                    }
                                    else
                                    {
                                        NodeLocationObject.Node.Power = Core.PowerState.ON;
                                    }
                                    controlPanel.SetNodeHAL(NodeLocationObject.Node);
                                }
                                else
                                {
                                    NodeLocationObject.Node.Value = value;
                                    if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                                    {
                                        controlPanel.SetNodeHAL(NodeLocationObject.Node);
                                    }
                                }
                            }
                            break;

                        case Core.NodeType.Ralrorex_Luxmeter:
                            break;

                        default:

                            if (IsInAutoGroup())
                            {
                                notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", NotificationStyle.Warning, 2000);
                            }
                            else
                            {
                                if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                                {
                                    NodeLocationObject.Node.Power = Core.PowerState.OFF;
                                }
                                else
                                {
                                    NodeLocationObject.Node.Power = Core.PowerState.ON;
                                }
                                controlPanel.SetNodeHAL(NodeLocationObject.Node);
                            }
                            break;
                    }
                }
            }
            moved = false;
        }

        /// <summary>
        /// In edit mode, drawLocation moves by the pixel delta since the previous event. Otherwise
        /// value steps by 10 within 10 to 100 when the horizontal distance between mousePointStart
        /// and the previously recorded point exceeds 10 px; moving right raises it and moving left
        /// lowers it. Because the test uses mousePoint before this event updates it, a step lands
        /// one event late: from a start at X 100, events at 105, 115 and 118 test 0, 5 and 15, so
        /// only the third adds 10 and resets the start to 118.
        /// </summary>
        void Node_OnMouseMove(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
        {

            if (isMouseDown)
            {
                if (EditMode)
                {
                    drawLocation = new PointF(Convert.ToSingle(drawLocation.X - (mousePoint.X - e.ScreenX)), Convert.ToSingle(drawLocation.Y - (mousePoint.Y - e.ScreenY)));
                }
                else
                {
                    if (Math.Abs(mousePointStart.X - mousePoint.X) > 10f)
                    {
                        // The clamp lifts a node value of 0 to 10 on the first step in either
                        // direction. Vertical motion never changes the value.
                        value = Math.Max(10, Math.Min(100, value - Math.Sign(mousePointStart.X - mousePoint.X) * 10));
                        mousePointStart = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                        moved = true;
                    }
                }
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));

                this.InvokeAsync(() => { this.StateHasChanged(); });
            }
        }

        /// <summary>
        /// Same logic as Node_OnMouseMove, using the first touch point's screen coordinates.
        /// </summary>
        void Node_OnTouchMove(TouchEventArgs e)
        {

            if (isMouseDown)
            {
                if (EditMode)
                {
                    drawLocation = new PointF(Convert.ToSingle(drawLocation.X - (mousePoint.X - e.Touches[0].ScreenX)), Convert.ToSingle(drawLocation.Y - (mousePoint.Y - e.Touches[0].ScreenY)));
                }
                else
                {
                    if (Math.Abs(mousePointStart.X - mousePoint.X) > 10f)
                    {
                        value = Math.Max(10, Math.Min(100, value - Math.Sign(mousePointStart.X - mousePoint.X) * 10));
                        mousePointStart = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                        moved = true;
                    }
                }
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));

                this.InvokeAsync(() => { this.StateHasChanged(); });
            }
        }

        void OnValueChanged()
        {
            if (value != NodeLocationObject.Node.Value)
            {
                NodeLocationObject.Node.Value = value;

                if (NodeLocationObject.Node.Power == Core.PowerState.ON)
                {
                    controlPanel.SetNodeHAL(NodeLocationObject.Node);
                }
            }
        }

        /// <summary>
        /// Shared by ConnectedChanged and ConnectedLoaded. InvokeAsync runs the re-render on the
        /// component's dispatcher, which StateHasChanged requires when the event fires on another
        /// thread, and any exception from StateHasChanged is swallowed.
        /// </summary>
        void Node_Changed(object sender, EventArgs e)
        {
            this.InvokeAsync(() => { try { this.StateHasChanged(); } catch { } });
        }

        void Node_NameChanged(object sender, EventArgs e)
        {
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        void Node_DescriptionChanged(object sender, EventArgs e)
        {
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        void Node_DeviceChanged(object sender, EventArgs e)
        {
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        /// <summary>
        /// Marks a power change in flight, so the light stays in the gray wait state until
        /// PowerLoaded clears the flag.
        /// </summary>
        void Node_PowerChanged(object sender, EventArgs e)
        {
            powerChanging = true;
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        /// <summary>
        /// Copies the node's value into the local value, which also overwrites any value being
        /// dragged at that moment.
        /// </summary>
        void Node_ValueChanged(object sender, EventArgs e)
        {
            value = NodeLocationObject.Node.Value;
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        void Node_ValueLoaded(object sender, EventArgs e)
        {
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        void Node_PowerLoaded(object sender, EventArgs e)
        {
            // Clearing the flag before re-rendering returns the light from the wait state to its
            // on, off or disconnected look.
            powerChanging = false;
            this.InvokeAsync(() => { try { this.StateHasChanged(); } catch { } });
        }

        /// <summary>
        /// Recomputes the pixel position from the new plan location, so a saved edit drag or an
        /// outside change redraws the marker in its stored place.
        /// </summary>
        void NodeLocation_LocationChanged(object sender, EventArgs e)
        {
            drawLocation = new PointF(NodeLocationObject.Location.X * this.Scale, NodeLocationObject.Location.Y * this.Scale);
            this.InvokeAsync(() => { try { this.StateHasChanged(); } catch { } });
        }
        /// <summary>
        /// Removes the handlers added in OnInitialized so the node and location objects stop
        /// calling into this component after it is disposed. When Node is null nothing is removed,
        /// including the LocationChanged handler on the location object itself.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (NodeLocationObject.Node != null)
            {
                NodeLocationObject.Node.NameChanged -= Node_NameChanged;
                NodeLocationObject.Node.DescriptionChanged -= Node_DescriptionChanged;
                NodeLocationObject.Node.DeviceChanged -= Node_DeviceChanged;
                NodeLocationObject.Node.ConnectedChanged -= Node_Changed;
                NodeLocationObject.Node.ConnectedLoaded -= Node_Changed;
                NodeLocationObject.Node.PowerChanged -= Node_PowerChanged;
                NodeLocationObject.Node.PowerLoaded -= Node_PowerLoaded;
                NodeLocationObject.Node.ValueChanged -= Node_ValueChanged;
                NodeLocationObject.Node.ValueLoaded -= Node_ValueLoaded;
                NodeLocationObject.LocationChanged -= NodeLocation_LocationChanged;
            }
        }
    }
}
