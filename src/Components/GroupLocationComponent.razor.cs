/*
 * Places a group marker on a scaled floor plan and turns mouse and touch gestures on it into model
 * changes, as the code-behind of a Blazor component. The marker's pixel offset, drawLocation, is
 * the model location multiplied by Scale, and GetTop and GetLeft add CenterPoint to it. Press
 * handlers arm the shared gesture state (isMouseDown, mouseDownButtonOn and the two stored
 * points), move handlers update it, and release handlers commit a result and then clear moved and
 * mouseDownButtonOn. In edit mode a drag moves the marker and the release writes a new Location.
 * Otherwise a horizontal drag that started on the on button steps a local brightness value, and
 * the release pushes it to groups that contain DALI or switches the group's power through
 * ControlPanel. Group and location events re-render the marker until disposal unsubscribes them.
 */
using Rentador.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NLog;
using System;
using System.Drawing;

namespace Rentador.Components
{
    public partial class GroupLocationComponent
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        [Parameter]
        public GroupLocation GroupLocationObject { get; set; }

        [Parameter]
        public PointF CenterPoint { get; set; }

        [Parameter]
        public float Scale { get; set; }

        [Parameter]
        public bool EditMode { get; set; }

        [Inject]
        private ControlPanel controlPanel { get; set; }

        /// <summary>
        /// Local copy of the group's value that drags change in steps of 10; the group only
        /// receives it when a release commits it.
        /// </summary>
        private int value;
        private bool moved;
        private bool isMouseDown;
        private bool mouseDownButtonOn;
        /// <summary>
        /// Pointer position from the latest down or move event, in screen pixels.
        /// </summary>
        private PointF mousePoint;
        /// <summary>
        /// Gesture anchor: edit mode keeps it for the whole drag, and value mode moves it after
        /// each 10 pixel step.
        /// </summary>
        private PointF mousePointStart;

        private PointF drawLocation;

        private bool showName;

        /// <summary>
        /// Subscribes to the group and location events here, and Dispose removes the same three
        /// handlers.
        /// </summary>
        protected override void OnInitialized()
        {
            value = GroupLocationObject.Group.Value;
            drawLocation = new PointF(GroupLocationObject.Location.X * Scale, GroupLocationObject.Location.Y * Scale);
            GroupLocationObject.Group.NameChanged += Group_NameChanged;
            GroupLocationObject.Group.ValueChanged += Group_ValueChanged;
            GroupLocationObject.LocationChanged += GroupLocation_LocationChanged;
        }

        protected override void OnParametersSet()
        {
            // Recomputes the pixel offset from the model whenever a parameter such as Scale
            // arrives, which replaces any offset a drag in progress has built up.
            drawLocation = new PointF(GroupLocationObject.Location.X * Scale, GroupLocationObject.Location.Y * Scale);
            StateHasChanged();
        }

        private int GetTop()
        {
            return Convert.ToInt32(CenterPoint.Y + drawLocation.Y);
        }

        private int GetLeft()
        {
            return Convert.ToInt32(CenterPoint.X + drawLocation.X);
        }

        /// <summary>
        /// Model events can come from outside the renderer's context, so each handler re-renders
        /// through InvokeAsync.
        /// </summary>
        private void Group_NameChanged(object sender, EventArgs e)
        {
            InvokeAsync(() => StateHasChanged());
        }

        private void Group_ValueChanged(object sender, EventArgs e)
        {
            value = GroupLocationObject.Group.Value;
            InvokeAsync(() => StateHasChanged());
        }

        private void GroupLocation_LocationChanged(object sender, EventArgs e)
        {
            // Takes the new model position, for example after a release in edit mode, and rebuilds
            // the offset from it.
            drawLocation = new PointF(GroupLocationObject.Location.X * Scale, GroupLocationObject.Location.Y * Scale);
            InvokeAsync(() =>
            {
                try
                {
                    StateHasChanged();
                }
                catch
                {

                }
            });
        }

        private void Group_OnMouseDown(MouseEventArgs e)
        {
            // Only the primary button (0) starts a press; the start point becomes the anchor for
            // both dragging and value stepping.
            isMouseDown = e.Button == 0;
            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        private void Group_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            if (isMouseDown)
            {
                // Touch handlers read only the first touch point.
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        private void GroupButton_OnMouseDown(MouseEventArgs e)
        {
            // Marks a press without recording points or setting mouseDownButtonOn, so a release
            // through GroupOff_OnMouseUp takes its power-off branch.
            isMouseDown = e.Button == 0;
        }

        private void GroupButton_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
        }

        private void GroupButtonOn_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = e.Button == 0;
            if (isMouseDown)
            {
                // Flags that the press began on the on button, which move handlers need before
                // they step the value and which GroupOff handlers need to commit the value instead
                // of turning power off.
                mouseDownButtonOn = true;
            }
        }


        private void GroupButtonOn_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            mouseDownButtonOn = true;
        }


        private void Group_OnMouseUp(MouseEventArgs e)
        {
            // A release only ends the press when a press is active and the primary button is the
            // one released; a release with no press active commits nothing.
            bool pressed = isMouseDown;
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;

            if (pressed && !isMouseDown)
            {
                if (EditMode)
                {
                    // Converts the total pixel drag back to model units, e.g. Location.X 20, Scale
                    // 2, start X 100 and last X 130 give 20 - (100 - 130) / 2 = 35.
                    GroupLocationObject.Location =
                       new PointF(
                           Convert.ToSingle(GroupLocationObject.Location.X - ((mousePointStart.X - mousePoint.X) / (Scale))),
                           Convert.ToSingle(GroupLocationObject.Location.Y - ((mousePointStart.Y - mousePoint.Y) / (Scale))
                           ));
                }
                else
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        // The value is written when it differs from the group's or when a step
                        // happened during the drag.
                        if (GroupLocationObject.Group.Value != value
                            || moved)
                        {
                            GroupLocationObject.Group.Value = value;
                        }
                    }
                }
            }

            // Reset on every release, whether or not anything was committed, so the next gesture
            // starts clean.
            moved = false;
            mouseDownButtonOn = false;
        }

        private void Group_OnTouchEnd(TouchEventArgs e)
        {
            // Clearing the flag first makes the following check hold, so every touch end commits
            // like a primary-button mouse release.
            isMouseDown = false;

            if (!isMouseDown)
            {
                if (EditMode)
                {
                    // Same model update as the mouse release, using the last point stored by
                    // Group_OnTouchMove.
                    GroupLocationObject.Location =
                       new PointF(
                           Convert.ToSingle(GroupLocationObject.Location.X - ((mousePointStart.X - mousePoint.X) / (Scale))),
                           Convert.ToSingle(GroupLocationObject.Location.Y - ((mousePointStart.Y - mousePoint.Y) / (Scale))
                           ));
                }
                else
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        if (GroupLocationObject.Group.Value != value
                            || moved)
                        {
                            GroupLocationObject.Group.Value = value;
                        }
                    }
                }
            }

            moved = false;
            mouseDownButtonOn = false;
        }



        private void GroupOn_OnMouseUp(MouseEventArgs e)
        {
            // Same release test as Group_OnMouseUp: a press must be active and the primary button
            // must be the one released.
            bool pressed = isMouseDown;
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;
            if (pressed && !isMouseDown)
            {
                // Sets the power on the model and also sends it through ControlPanel.
                GroupLocationObject.Group.Power = PowerState.ON;
                controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.ON);
            }

            moved = false;
            mouseDownButtonOn = false;
        }

        private void GroupOn_OnTouchEnd(TouchEventArgs e)
        {
            // Every touch end switches the group on, whether or not a touch start was recorded.
            isMouseDown = false;

            if (!isMouseDown)
            {
                GroupLocationObject.Group.Power = PowerState.ON;
                controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.ON);
            }

            moved = false;
            mouseDownButtonOn = false;
        }

        private void GroupOff_OnMouseUp(MouseEventArgs e)
        {
            bool pressed = isMouseDown;
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;

            if (pressed && !isMouseDown)
            {
                // A press that began on the on button ends here as a value drag, so the value is
                // committed and power is left unchanged.
                if (mouseDownButtonOn)
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        if (GroupLocationObject.Group.Value != value
                            || moved)
                        {
                            GroupLocationObject.Group.Value = value;
                        }
                    }
                }
                else {
                    // A plain press and release switches the group off on the model and through
                    // ControlPanel.
                    GroupLocationObject.Group.Power = PowerState.OFF;
                    controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.OFF);
                }
            }

            moved = false;
            mouseDownButtonOn = false;
        }


        private void GroupOff_OnTouchEnd(TouchEventArgs e)
        {
            // As in the other touch end handlers, each call commits.
            isMouseDown = false;

            if (!isMouseDown)
            {
                if (mouseDownButtonOn)
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        if (GroupLocationObject.Group.Value != value
                            || moved)
                        {
                            GroupLocationObject.Group.Value = value;
                        }
                    }
                }
                else
                {
                    GroupLocationObject.Group.Power = PowerState.OFF;
                    controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.OFF);
                }
            }

            moved = false;
            mouseDownButtonOn = false;
        }


        private void Group_OnMouseMove(MouseEventArgs e)
        {
            if (isMouseDown)
            {
                if (EditMode)
                {
                    // Shifts the drawn marker by the pixel distance since the previous move; the
                    // model location changes only on release.
                    drawLocation = new PointF(Convert.ToSingle(drawLocation.X - (mousePoint.X - e.ScreenX)), Convert.ToSingle(drawLocation.Y - (mousePoint.Y - e.ScreenY)));
                }
                else {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        if (mouseDownButtonOn)
                        {
                            // Compares the anchor with the point stored by the previous move
                            // event. For example, value 50, anchor X 100 and stored X 85 give a
                            // difference of 15, which exceeds 10 with sign +1, so the value
                            // becomes 40.
                            if (Math.Abs(mousePointStart.X - mousePoint.X) > 10)
                            {
                                // Clamped to 10..100, so dragging past either end leaves the value
                                // at the limit.
                                value = Math.Max(10, Math.Min(100, value - (Math.Sign(mousePointStart.X - mousePoint.X) * 10)));
                                // Re-anchoring at the current point means each further 10 pixels
                                // gives one more step instead of a step per event.
                                mousePointStart = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                                moved = true;
                            }
                        }
                    }
                }

                // Stored after the checks above, so they use the position from the previous event.
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                InvokeAsync(() => StateHasChanged());
            }
        }

        private void Group_OnTouchMove(TouchEventArgs e)
        {
            if (isMouseDown)
            {
                if (EditMode)
                {
                    drawLocation = new PointF(Convert.ToSingle(drawLocation.X - (mousePoint.X - e.Touches[0].ScreenX)), Convert.ToSingle(drawLocation.Y - (mousePoint.Y - e.Touches[0].ScreenY)));
                }
                else
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        if (mouseDownButtonOn)
                        {
                            if (Math.Abs(mousePointStart.X - mousePoint.X) > 10)
                            {
                                // Same step and 10..100 clamp as the mouse path, using the first
                                // touch point.
                                value = Math.Max(10, Math.Min(100, value - (Math.Sign(mousePointStart.X - mousePoint.X) * 10)));
                                mousePointStart = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                                moved = true;
                            }
                        }
                    }
                }

                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                InvokeAsync(() => StateHasChanged());
            }
        }

        /// <summary>
        /// Removes the three handlers added in OnInitialized, so the group and location objects
        /// stop calling back into this instance.
        /// </summary>
        void IDisposable.Dispose()
        {
            GroupLocationObject.Group.NameChanged -= Group_NameChanged;
            GroupLocationObject.Group.ValueChanged -= Group_ValueChanged;
            GroupLocationObject.LocationChanged -= GroupLocation_LocationChanged;
        }
    }
}
