/*
 * Renders the dark vertical side menu with a brand link, seven page links and a login/logout item.
 * Each page link points not at its route name but at a Guid that SetRoute registers in the shared
 * Routes dictionary, so Routes must be set before rendering and is changed on every render. The
 * login item calls the LoginModal parameter, opening it for an anonymous User and signing out an
 * authenticated one. DropDownMenuTouch and DropDownMenuClick share the touch flag so that a touch
 * followed by its click navigates only once.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

using System;
using System.Diagnostics;
using System.Security.Claims;

using System.Collections.Generic;
using System.Linq;

using Blazorise;
using Blazorise.Icons.FontAwesome;
using Blazorise.Bootstrap;

namespace Rentador.Components
{
    public class MenuLeft : ComponentBase
    {
        /// <summary>
        /// Frames are numbered in source order; helper calls take blocks of numbers that must not
        /// overlap the literal numbers around them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Bar>(0);
            builder.AddAttribute(1, "Breakpoint", Breakpoint.Desktop);
            builder.AddAttribute(2, "NavigationBreakpoint", Breakpoint.Tablet);
            builder.AddAttribute(3, "ThemeContrast", ThemeContrast.Dark);
            builder.AddAttribute(4, "Mode", BarMode.VerticalInline);
            builder.AddAttribute(5, "CollapseMode", BarCollapseMode.Small);
            builder.AddAttribute(6, "Style", "background-color: #373636;");
            builder.AddAttribute(7, "Class", "menu-shadow");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(bar =>
            {
                bar.OpenComponent<BarBrand>(9);
                bar.AddAttribute(10, "Style", "background-color: #0095d4;padding-left:0px;");
                bar.AddAttribute(11, "ChildContent", (RenderFragment)(brand =>
                {
                    brand.OpenComponent<BarItem>(12);
                    brand.AddAttribute(13, "Style", "font-size: 2rem;font-weight:bold;vertical-align:middle;line-height:2rem;padding-left:20px;");
                    brand.AddAttribute(14, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<BarLink>(15);
                        // An empty To makes the brand link point at the application's root.
                        item.AddAttribute(16, "To", "");
                        item.AddAttribute(17, "Style", "padding-left:0px;");
                        item.AddAttribute(18, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenElement(19, "i");
                            link.AddAttribute(20, "class", "a-bar-icon");
                            link.OpenComponent<Image>(21);
                            link.AddAttribute(22, "Source", "/svg/rentador.svg");
                            link.AddAttribute(23, "Margin", Margin.Is2.FromRight);
                            link.AddAttribute(24, "Style", "height:2rem;float:left;");
                            link.CloseComponent();
                            link.CloseElement();
                            link.AddMarkupContent(25, "\r\n    RENTADOR\r\n   ");
                        }));
                        item.CloseComponent();
                    }));
                    brand.CloseComponent();
                }));
                bar.CloseComponent();
                bar.AddMarkupContent(26, "\r\n ");
                bar.OpenComponent<BarMenu>(27);
                bar.AddAttribute(28, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<BarStart>(29);
                    menu.AddAttribute(30, "ChildContent", (RenderFragment)(start =>
                    {
                        // Each AddMenuItem uses eight numbers and the whitespace after it uses
                        // one, so items start 9 apart: this one uses 31 to 38, the whitespace 39,
                        // the next item 40. The login item at 94 uses 94 to 101.
                        AddMenuItem(start, 31, "Floorplans-Groups", "fas fa-map-marked-alt fa-fw", "\r\n     Rozložení skupin\r\n    ");
                        start.AddMarkupContent(39, "\r\n   ");
                        AddMenuItem(start, 40, "Floorplans-Nodes", "fas fa-map-marked fa-fw", "\r\n     Rozložení prvků\r\n    ");
                        start.AddMarkupContent(48, "\r\n   ");
                        AddMenuItem(start, 49, "Buttons", "far fa-object-group fa-fw", "\r\n     Tlačítka\r\n    ");
                        start.AddMarkupContent(57, "\r\n   ");
                        AddMenuItem(start, 58, "Groups", "far fa-object-group fa-fw", "\r\n     Skupiny\r\n    ");
                        start.AddMarkupContent(66, "\r\n   ");
                        AddMenuItem(start, 67, "Gateways", "fa-wifi fa-fw", "\r\n     Brány\r\n    ");
                        start.AddMarkupContent(75, "\r\n   ");
                        AddMenuItem(start, 76, "Nodes", "fa-lightbulb fa-fw", "\r\n     Prvky\r\n    ");
                        start.AddMarkupContent(84, "\r\n   ");
                        AddMenuItem(start, 85, "Settings", "fa-sliders-h fa-fw", "\r\n     Nastavení\r\n    ");
                        start.AddMarkupContent(93, "\r\n   ");
                        AddLoginItem(start, 94);
                    }));
                    menu.CloseComponent();
                }));
                bar.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence numbers sequence through sequence+7. The link target is the Guid returned
        /// by SetRoute, and the caption is added as raw markup.
        /// </summary>
        private void AddMenuItem(RenderTreeBuilder builder, int sequence, string route, string iconName, string caption)
        {
            builder.OpenComponent<BarItem>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<BarLink>(sequence + 2);
                // SetRoute runs during rendering, so every render of this item can replace its
                // entry in Routes with a new Guid.
                item.AddAttribute(sequence + 3, "To", SetRoute(route).ToString());
                item.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(link =>
                {
                    link.OpenComponent<BarIcon>(sequence + 5);
                    link.AddAttribute(sequence + 6, "IconName", iconName);
                    link.CloseComponent();
                    link.AddMarkupContent(sequence + 7, caption);
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens the login dialog for an anonymous user and signs a signed-in one out. Uses
        /// sequence numbers sequence through sequence+7.
        /// </summary>
        private void AddLoginItem(RenderTreeBuilder builder, int sequence)
        {
            // Computed once per render and captured by the click handler and by the icon and
            // caption, so a click acts on the state of the last render. A null User or Identity
            // counts as signed out.
            bool signedIn = User?.Identity?.IsAuthenticated == true;
            builder.OpenComponent<BarItem>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<BarLink>(sequence + 2);
                // If LoginModal is null, the click does nothing.
                item.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create(this, () =>
                {
                    if (signedIn)
                        LoginModal?.SignOut();
                    else
                        LoginModal?.Show();
                }));
                item.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(link =>
                {
                    link.OpenComponent<BarIcon>(sequence + 5);
                    link.AddAttribute(sequence + 6, "IconName", signedIn ? "fas fa-sign-out-alt fa-fw" : "fas fa-sign-in-alt fa-fw");
                    link.CloseComponent();
                    link.AddContent(sequence + 7, signedIn ? "Odhlásit" : "Přihlásit");
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Maps each link Guid to a route name; the caller's dictionary is edited in place by
        /// SetRoute.
        /// </summary>
        [Parameter]
        public Dictionary<Guid, string> Routes { get; set; }

        [Parameter]
        public LoginModal LoginModal { get; set; }

        [Parameter]
        public ClaimsPrincipal User { get; set; }

        [Inject]
        private NavigationManager navigation { get; set; }

        /// <summary>
        /// The Guid of the current page; SetRoute keeps it for the route already mapped to it.
        /// </summary>
        [Parameter]
        public Guid Guid { get; set; }

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the Guid to link to for route. Example: with Routes {A: "Nodes", B: "Gateways"}
        /// and Guid A, SetRoute("Nodes") returns A and leaves Routes unchanged, while
        /// SetRoute("Gateways") removes B, adds a new Guid C for "Gateways" and returns C. When no
        /// entry has the route, the default pair has a null Value, so a new entry is added as well.
        /// </summary>
        private Guid SetRoute(string route)
        {
            Guid g = Guid.NewGuid();
            var previous = Routes.FirstOrDefault(g => g.Value == route);

            // The route is kept only if it is mapped to the current page's Guid; any other mapping
            // is replaced.
            if (previous.Key == Guid && previous.Value != null) return Guid;
            else
            {
                Routes.Remove(previous.Key);
                // The fresh key from Guid.NewGuid makes a collision with an existing key
                // practically impossible, so Add is not expected to throw.
                Routes.Add(g, route);

                return g;
            }
        }

        /// <summary>
        /// Set by DropDownMenuTouch and cleared by DropDownMenuClick, so that the click following a
        /// touch does not navigate a second time.
        /// </summary>
        private bool touch = false;
        private void PowerOff()
        {
           
        }

        /// <summary>
        /// Runs the command through bash -c and returns once the process has started, without
        /// waiting for it to finish or reporting its result.
        /// </summary>
        public void ExecuteCommand(string command)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = "/bin/bash";
            // The command text is placed inside double quotes within the -c argument.
            proc.StartInfo.Arguments = "-c \" " + command + " \"";
            // Redirecting standard output requires UseShellExecute to be false.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            // The output is read and dropped, so a full pipe never blocks the command, and the
            // process object is released when the command exits.
            proc.EnableRaisingEvents = true;
            proc.Exited += (sender, e) => proc.Dispose();
            proc.Start();
            proc.BeginOutputReadLine();
        }

        /// <summary>
        /// Navigates only when no touch came first, and always clears the flag so that the next
        /// plain click navigates again.
        /// </summary>
        private void DropDownMenuClick(string route)
        {
            if (!touch)
            {
                // NavigateTo with forceLoad false navigates within the app to "/" plus the Guid
                // that SetRoute registered for the route.
                navigation.NavigateTo("/" + SetRoute(route).ToString(), false);
            }

            touch = false;
        }

        /// <summary>
        /// The flag is set before navigating, so a click that follows the touch sees it and is
        /// skipped.
        /// </summary>
        private void DropDownMenuTouch(string route)
        {
            touch = true;
            navigation.NavigateTo("/" + SetRoute(route).ToString(), false);
        }
    }
}
