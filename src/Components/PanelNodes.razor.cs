/*
 * Shows a heading and one flat Nodes list that holds the nodes of every gateway in the control
 * panel, with Nested set to false.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Blazorise;
using JBlazor;
using Rentador.Core;

namespace Rentador.Components
{
    public class PanelNodes : ComponentBase
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Heading>(0);
            __builder.AddAttribute(1, "Size", HeadingSize.Is3);
            __builder.AddAttribute(2, "Margin", Margin.Is4);
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(4, "\r\n Prvky\r\n");
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n\r\n");
            __builder.OpenComponent<Nodes>(6);
            // GetAllNodes runs on every render, so the child receives a newly built list each time
            // rather than a shared collection.
            __builder.AddAttribute(7, "NodeList", GetAllNodes());
            __builder.AddAttribute(8, "Nested", false);
            __builder.CloseComponent();
        }

        List<Node> GetAllNodes()
        {
            // Nodes follow gateway order and then each gateway's own order. With no gateways or
            // only empty ones the list is empty, and duplicates are kept.
            List<Node> nodes = new List<Node>();
            foreach (var item in controlPanel.Gateways)
            {
                nodes.AddRange(item.Nodes);
            }
            return nodes;
        }
    }
}
