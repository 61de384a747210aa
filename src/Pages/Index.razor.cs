/*
 * Renders the application's root page for both the bare path and a path ending in a GUID, using
 * the GUID to choose which content panel appears beside a side menu. The side menu receives the
 * route dictionary, the login modal reference, the current user and the GUID, and the panel is
 * chosen by comparing the dictionary value with fixed names. The login modal is rendered beneath a
 * cascading user value, and its success callback replaces the user and re-renders the page.
 * Navigation and notification events subscribed during initialization re-render the page and are
 * unsubscribed in Dispose. Each location change reads the cookie token set for the previous
 * location, then writes a fresh token under a fresh cookie name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Security.Claims;
using Blazorise;
using JBlazor;
using Rentador.Components;
using NLog;
using Rentador.Core;

namespace Rentador.Pages
{
    /// <summary>
    /// The guid constraint means only a GUID segment matches the second route; on "/" RouteGuid
    /// stays Guid.Empty.
    /// </summary>
    [Route("/")] // Default
    [Route("/{RouteGuid:guid}")] // User routes
    public class Index : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime jsRuntime { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }
        [Inject] private NotificationState notificationState { get; set; }
        [Inject] private NavigationManager navigation { get; set; }
        /// <summary>
        /// Awaited once in OnInitializedAsync to obtain the initial user.
        /// </summary>
        [CascadingParameter] protected Task<AuthenticationState> AuthStat { get; set; }
        [Parameter] public Guid RouteGuid { get; set; }
        /// <summary>
        /// Maps a route GUID to a panel name; BuildRenderTree compares the value against fixed
        /// strings such as "Groups" or "Floorplans-Nodes".
        /// </summary>
        public Dictionary<Guid, string> Routes { get; set; }

        /// <summary>
        /// Logger for Index.razor.cs
        /// </summary>
        Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set from the authentication state at initialization, replaced by the login callback,
        /// then passed to the menu and cascaded to the login modal.
        /// </summary>
        ClaimsPrincipal user;

        // Login component
        LoginModal loginModal;

        // Back<->Forward navigation
        private string cookieName;
        /// <summary>
        /// Holds the token read from the previous cookie name on the most recent location change;
        /// empty until one occurs.
        /// </summary>
        private string readToken;
        /// <summary>
        /// Token written under the current cookie name, so the next location change can read it
        /// back.
        /// </summary>
        private string newToken;

        /// <summary>
        /// Page layout: side menu, selected panel, login modal and notifications
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers are fixed literals so the renderer's diff can match frames
            // across renders; each branch below uses its own numbers.
            builder.OpenComponent<Layout>(0);
            builder.AddAttribute(1, "Sider", true);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(layoutBuilder =>
            {
                // Side menu
                layoutBuilder.OpenComponent<LayoutSider>(3);
                layoutBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(siderBuilder =>
                {
                    siderBuilder.OpenComponent<LayoutSiderContent>(5);
                    siderBuilder.AddAttribute(6, "Padding", Padding.Is2.FromLeft);
                    siderBuilder.AddAttribute(7, "Style", "background-color: #0095d4");
                    siderBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(menuBuilder =>
                    {
                        menuBuilder.OpenComponent<MenuLeft>(9);
                        menuBuilder.AddAttribute(10, "Routes", Routes);
                        // Null during the first render, because the reference capture for
                        // LoginModal is only assigned after that component renders; later renders
                        // pass the real instance.
                        menuBuilder.AddAttribute(11, "LoginModal", loginModal);
                        menuBuilder.AddAttribute(12, "User", user);
                        menuBuilder.AddAttribute(13, "Guid", RouteGuid);
                        menuBuilder.CloseComponent();
                    }));
                    siderBuilder.CloseComponent();
                }));
                layoutBuilder.CloseComponent();

                // Content
                layoutBuilder.OpenComponent<Layout>(15);
                layoutBuilder.AddAttribute(16, "Style", "background-color: #4a4a49");
                layoutBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(contentLayoutBuilder =>
                {
                    contentLayoutBuilder.OpenComponent<LayoutContent>(18);
                    contentLayoutBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(panelBuilder =>
                    {
                        // A null dictionary and an unknown GUID both show PanelHome, but under
                        // distinct sequence numbers. A GUID whose value matches none of the names
                        // below renders no panel at all.
                        if (Routes == null)
                        {
                            panelBuilder.OpenComponent<PanelHome>(30);
                            panelBuilder.CloseComponent();
                        }
                        else if (!Routes.ContainsKey(RouteGuid))
                        {
                            panelBuilder.OpenComponent<PanelHome>(29);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Floorplans-Groups")
                        {
                            panelBuilder.OpenComponent<PanelFloorplans>(20);
                            panelBuilder.AddAttribute(21, "ShowGroups", true);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Floorplans-Nodes")
                        {
                            panelBuilder.OpenComponent<PanelFloorplans>(22);
                            panelBuilder.AddAttribute(23, "ShowGroups", false);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Groups")
                        {
                            panelBuilder.OpenComponent<PanelGroups>(24);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Gateways")
                        {
                            panelBuilder.OpenComponent<PanelGateways>(25);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Nodes")
                        {
                            panelBuilder.OpenComponent<PanelNodes>(26);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Settings")
                        {
                            panelBuilder.OpenComponent<PanelSettings>(27);
                            panelBuilder.CloseComponent();
                        }
                        else if (Routes[RouteGuid] == "Buttons")
                        {
                            panelBuilder.OpenComponent<PanelButtons>(28);
                            panelBuilder.CloseComponent();
                        }
                    }));
                    contentLayoutBuilder.CloseComponent();
                }));
                layoutBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // Login component
            builder.OpenComponent<CascadingValue<ClaimsPrincipal>>(32);
            builder.AddAttribute(33, "Value", user);
            builder.AddAttribute(34, "Name", "User");
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(loginBuilder =>
            {
                loginBuilder.OpenComponent<LoginModal>(36);
                loginBuilder.AddAttribute(37, "LoginSucceeded", new Action<ClaimsPrincipal>(LoginModal_LoginSucceeded));
                // Stores the rendered modal instance so the menu can be handed it on the next
                // render.
                loginBuilder.AddComponentReferenceCapture(38, value => loginModal = (LoginModal)value);
                loginBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // Notifications
            for (int i = 0; i < notificationState.Notifications.Count; i++)
            {
                try
                {
                    // If the collection shrinks during the loop, ElementAtOrDefault returns a
                    // default pair whose Value is null, and the null check skips it. Any other
                    // exception from the collection is swallowed by the catch.
                    Notify notify = notificationState.Notifications.ElementAtOrDefault(i).Value;
                    if (notify != null)
                    {
                        builder.OpenComponent<Components.Notification>(39);
                        builder.AddAttribute(40, "Text", notify.Text);
                        builder.AddAttribute(41, "Style", notify.Style);
                        builder.AddAttribute(42, "Index", i);
                        builder.CloseComponent();
                    }
                }
                catch
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Determine OnParametersSet property
        /// </summary>
        protected override void OnParametersSet()
        {
            // Redirect user to main page if route does not exist
            if (RouteGuid != Guid.Empty
                && !Routes.ContainsKey(RouteGuid)
                && navigation.Uri.Replace(navigation.BaseUri, "") != "")
                try
                {
                    // Reached only for a non-empty GUID missing from Routes while the address is
                    // not already the base URI. For example, the base URI followed by an unknown
                    // GUID leaves a non-empty remainder, so the page navigates to "" and lands on
                    // the root route.
                    navigation.NavigateTo("");
                }
                catch
                {
                    // Ignore
                }


            // Forces a re-render so the panel selection reflects the new RouteGuid.
            StateHasChanged();
        }

        /// <summary>
        /// Determine OnInitialized
        /// Executing only once
        /// </summary>
        protected override void OnInitialized()
        {
            // Create Links
            Routes = new Dictionary<Guid, string>();

            // Add LocationChange for segregation states in back and forward navigation
            navigation.LocationChanged += Navigation_LocationChanged;

            // Cookies init
            cookieName = Guid.NewGuid().ToString();
            // Initial cookie for this circuit, with lifetime argument 1/24 ≈ 0.0417. readToken
            // starts empty until the first location change.
            newToken = Guid.NewGuid().ToString();
            readToken = "";
            // Not awaited, so initialization continues without waiting for the script call. The
            // cookie name is a new GUID for each component instance.
            jsRuntime.InvokeVoidAsync("mySetCookie", cookieName, newToken, 1.0F / 24.0F);
        }


        /// <summary>
        /// Determine OnInitializedAsync method
        /// Executing only once
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Get user
            user = (await AuthStat).User;

            // Notification_Changed init
            notificationState.NotificationsChanged += Notification_Changed;
        }

        /// <summary>
        /// Navigation_LocationChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Navigation_LocationChanged(object sender, LocationChangedEventArgs e)
        {
            // Read the token stored under the previous cookie name before rotating, so readToken
            // holds the value set for the location the user just left.
            readToken = await jsRuntime.InvokeAsync<string>("myGetCookie", cookieName);
            // Reading before replacing the name ensures the value read belongs to the location
            // just left. The next change will then read only the token written below.
            cookieName = Guid.NewGuid().ToString();
            newToken = Guid.NewGuid().ToString();
            // The lifetime argument here is 1/24/60 ≈ 0.000694, one sixtieth of the value used at
            // initialization.
            await jsRuntime.InvokeVoidAsync("mySetCookie", cookieName, newToken, 1.0F / 24.0F / 60.0F);
            // Event handlers can run outside the renderer's context, so InvokeAsync dispatches the
            // re-render onto the component's dispatcher.
            await InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Notification_Changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Notification_Changed(object sender, EventArgs e)
        {
            // The notification state can raise this event from outside the render context, so the
            // re-render is dispatched through InvokeAsync.
            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Login succeeded
        /// </summary>
        /// <param name="newUser"></param>
        private void LoginModal_LoginSucceeded(ClaimsPrincipal newUser)
        {
            user = newUser;
            // The menu shows the login or logout item for the new user.
            StateHasChanged();
            // An unauthenticated principal after the callback, such as after a logout, sends the
            // user back to the root page.
            if (!user.Identity.IsAuthenticated)
            {
                navigation.NavigateTo("");
            }
        }

        /// <summary>
        /// Disposer
        /// </summary>
        void IDisposable.Dispose()
        {
            // Removing both handlers stops the navigation manager and notification state from
            // calling into this component after it is disposed.
            navigation.LocationChanged -= Navigation_LocationChanged;
            notificationState.NotificationsChanged -= Notification_Changed;
        }
    }
}
