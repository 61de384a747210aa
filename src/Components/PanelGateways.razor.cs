/*
 * Renders the Gateways component alone and passes it no parameters, so all gateway content on this
 * panel comes from that component.
 */
using Microsoft.AspNetCore.Components;
using Blazorise;
using JBlazor;
using Rentador.Core;

namespace Rentador.Components
{
    public class PanelGateways : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Gateways>(0);
            __builder.CloseComponent();
        }
    }
}
