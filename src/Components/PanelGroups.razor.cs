/*
 * Shows the groups held by the injected control panel: a heading, a button that adds a default
 * group, and then either an empty-state heading or one GroupComponent per group. OnInitialized
 * subscribes to the panel's GroupAdded and GroupRemoved events. Their handlers post a success
 * notification and schedule a re-render, and Dispose removes the same handlers. Each
 * GroupComponent reports visibility changes through OnGroupShow, which records the shown group in
 * visibleGroup and re-renders.
 */
using System;
using Microsoft.AspNetCore.Components;
using Blazorise;
using JBlazor;
using Rentador.Core;

namespace Rentador.Components
{
    public class PanelGroups : ComponentBase, IDisposable
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private NotificationState notificationState { get; set; }
        /// <summary>
        /// Group most recently reported as shown by a child GroupComponent, or null after a hide
        /// report. Any hide report clears it, even one from a different group.
        /// </summary>
        private Group visibleGroup;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Heading>(0);
            __builder.AddAttribute(1, "Size", HeadingSize.Is3);
            __builder.AddAttribute(2, "Margin", Margin.Is4.FromRight.Is4.FromLeft.Is4.FromTop.Is2.FromBottom);
            __builder.AddAttribute(3, "Float", Float.Left);
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(5, "\r\n Skupiny\r\n");
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n");
            __builder.OpenComponent<Button>(7);
            __builder.AddAttribute(8, "Color", Color.Success);
            __builder.AddAttribute(9, "Margin", Margin.Is4.FromRight.Is4.FromLeft.Is4.FromTop.Is2.FromBottom);
            __builder.AddAttribute(10, "Padding", Padding.Is4.FromLeft.Is4.FromRight);
            __builder.AddAttribute(11, "Float", Float.Right);
            // Clicking runs AddGroup. Because the callback is created with this component as
            // receiver, the component also re-renders after the handler returns.
            __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddGroup));
            __builder.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(14, "Přidat novou skupinu");
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(15, "\r\n<div style=\"clear:both;\"></div>");
            // The empty-state heading and the per-group list exclude each other and are chosen on
            // every render from the current group count.
            if (controlPanel.Groups.Count == 0)
            {
                __builder.OpenComponent<Heading>(16);
                __builder.AddAttribute(17, "Size", HeadingSize.Is2);
                __builder.AddAttribute(18, "Margin", Margin.Is4);
                __builder.AddAttribute(19, "Alignment", TextAlignment.Center);
                __builder.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.AddMarkupContent(21, "\r\n  ŽÁDNÉ SKUPINY\r\n ");
                }));
                __builder.CloseComponent();
            }
            else
            {
                foreach (var item in controlPanel.Groups)
                {
                    // Every iteration reuses sequence number 22 because sequence numbers mark the
                    // source position. Children are therefore matched to groups by their order in
                    // the list.
                    __builder.OpenComponent<GroupComponent>(22);
                    __builder.AddAttribute(23, "GroupObject", item);
                    // Every child gets the same OnGroupShow delegate and passes back its own group
                    // with the new visibility.
                    __builder.AddAttribute(24, "OnShow", (Action<Group, bool>)(OnGroupShow));
                    __builder.CloseComponent();
                }
            }
        }


        protected override void OnInitialized()
        {
            controlPanel.GroupAdded += ControlPanel_GroupAdded;
            controlPanel.GroupRemoved += ControlPanel_GroupRemoved;
        }

        private void OnGroupShow(Group group, bool visible)
        {
            if (visible)
            {
                visibleGroup = group;
            }
            else
            {
                visibleGroup = null;
            }

            // InvokeAsync runs StateHasChanged on the component's dispatcher, so the call stays
            // valid whichever thread raised it.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_GroupAdded(object sender, EventArgs e)
        {
            // Posts a success notification with duration argument 2000 before re-rendering, so the
            // list picks up the added group.
            notificationState.AddNotification("Skupina přidána", NotificationStyle.Success, 2000);
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_GroupRemoved(object sender, EventArgs e)
        {
            notificationState.AddNotification("Skupina smazána", NotificationStyle.Success, 2000);
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private bool GetVisibility(Group group)
        {
            if (visibleGroup == null)
            {
                return false;
            }

            return group.Id == visibleGroup.Id;
        }

        private void AddGroup()
        {
            // Every new group starts with the same name, an empty second argument, PowerState.OFF
            // and 100. The control panel decides what else happens on add.
            var newGroup = new Group("Nová skupina", "", PowerState.OFF, 100);
            controlPanel.AddGroup(newGroup);
        }

        void IDisposable.Dispose()
        {
            // Removes exactly the handlers added in OnInitialized, so the panel's events stop
            // calling StateHasChanged on a disposed component.
            controlPanel.GroupAdded -= ControlPanel_GroupAdded;
            controlPanel.GroupRemoved -= ControlPanel_GroupRemoved;
        }
    }
}
