/*
 * Renders a single alert div whose CSS class comes from the lowercased Style name. It is offset
 * vertically by Index, so several notifications stack.
 */
using System;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rentador.Components
{
    public class Notification : ComponentBase
    {
        [Parameter] public NotificationStyle Style { get; set; }
        [Parameter] public string Text { get; set; }
        [Parameter] public int Index { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "role", "alert");
            builder.AddAttribute(2, "class", "notification notification-" + Style.ToString().ToLower() + " pointer");
            // Each index steps down 60px from a 30px start. For example, Index 2 gives top: 150px.
            builder.AddAttribute(3, "style", $"top: {Index * 60 + 30}px");
            builder.AddContent(4, Text);
            builder.CloseElement();
        }
    }
}
