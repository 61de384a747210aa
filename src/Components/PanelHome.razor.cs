/*
 * Chooses the home view from the control panel's StartupPage setting: a floorplan panel showing
 * groups, a floorplan panel showing nodes, or the buttons panel.
 */
using Rentador.Core;
using Microsoft.AspNetCore.Components;

namespace Rentador.Components
{
    public class PanelHome : ComponentBase
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Inject]
        private NavigationManager navigation { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            var startupOption = controlPanel.Settings.StartupPage;
            // Matching is exact and case-sensitive. A null or unrecognised value falls to default,
            // and the page renders nothing.
            switch (startupOption)
            {
                case "Floorplans-Groups":
                    __builder.OpenComponent<PanelFloorplans>(0);
                    __builder.AddAttribute(1, "ShowGroups", true);
                    __builder.CloseComponent();
                    break;
                case "Floorplans-Nodes":
                    // Each branch has its own sequence numbers, so changing the setting replaces
                    // the floorplan component instead of reusing it with a new ShowGroups value.
                    __builder.OpenComponent<PanelFloorplans>(2);
                    __builder.AddAttribute(3, "ShowGroups", false);
                    __builder.CloseComponent();
                    break;
                case "Buttons":
                    __builder.OpenComponent<PanelButtons>(4);
                    __builder.CloseComponent();
                    break;
                default:
                    break;
            }
        }
    }
}
