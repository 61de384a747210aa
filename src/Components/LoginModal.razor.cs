/*
 * Renders a centered login dialog with name and password boxes, and signs users in and out of the
 * Blazor circuit. The text boxes write into the loginName and password fields. The footer button
 * runs Login, which checks the credentials through ASP.NET Core Identity, replaces the host
 * authentication state and reports the new principal through LoginSucceeded. SignOut replaces that
 * state with an anonymous principal and reports it through the same callback. Show and HideLogin
 * drive the Modal captured during rendering, so they work only after the component has rendered
 * once.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

using JBlazor;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Net.Http.Headers;
using System.Linq.Expressions;

using Blazorise;
using Blazorise.Icons.FontAwesome;
using Blazorise.Bootstrap;
using Microsoft.Win32;

namespace Rentador.Components
{
    public class LoginModal : ComponentBase
    {
        /// <summary>
        /// Sequence numbers 0 to 62 are fixed literals, one per source position, because Blazor's
        /// diff matches frames between renders by them, so any added frame needs its own unused
        /// number. The error text, numbers 43 to 47, is emitted only while loginError is true.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(2);
                modal.CloseComponent();
                modal.AddMarkupContent(3, "\r\n ");
                modal.OpenComponent<ModalContent>(4);
                modal.AddAttribute(5, "IsCentered", true);
                modal.AddAttribute(6, "Class", "login");
                modal.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(8);
                    content.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(10);
                        header.AddAttribute(11, "ChildContent", (RenderFragment)(title =>
                        {
                            title.AddMarkupContent(12, "Přihlášení");
                        }));
                        header.CloseComponent();
                        header.AddMarkupContent(13, "\r\n   ");
                        header.OpenComponent<CloseButton>(14);
                        // The close button and the Storno button both call HideLogin, which only
                        // hides the dialog; typed values stay until the next Show or Login clears
                        // them.
                        header.AddAttribute(15, "Clicked", EventCallback.Factory.Create(this, HideLogin));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(16, "\r\n  ");
                    content.OpenComponent<ModalBody>(17);
                    content.AddAttribute(18, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<Field>(19);
                        body.AddAttribute(20, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(21);
                            field.AddAttribute(22, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddMarkupContent(23, "Přihlašovací jméno");
                            }));
                            field.CloseComponent();
                            field.AddMarkupContent(24, "\r\n    ");
                            field.OpenComponent<TextEdit>(25);
                            field.AddAttribute(26, "Placeholder", "Zadejte přihlašovací jméno...");
                            // Text and TextChanged form a two-way binding: each edit stores the
                            // value in loginName, and the next render passes it back in.
                            // TextExpression points at the same field.
                            field.AddAttribute(27, "Text", loginName);
                            field.AddAttribute(28, "TextChanged", EventCallback.Factory.Create<string>(this, value => loginName = value));
                            field.AddAttribute(29, "TextExpression", (Expression<Func<string>>)(() => loginName));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(30, "\r\n   ");
                        body.OpenComponent<Field>(31);
                        body.AddAttribute(32, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(33);
                            field.AddAttribute(34, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(35, "Heslo");
                            }));
                            field.CloseComponent();
                            field.AddMarkupContent(36, "\r\n    ");
                            field.OpenComponent<TextEdit>(37);
                            // The Password role masks the input; otherwise the binding to password
                            // works like the name box.
                            field.AddAttribute(38, "Role", TextRole.Password);
                            field.AddAttribute(39, "Placeholder", "Zadejte heslo...");
                            field.AddAttribute(40, "Text", password);
                            field.AddAttribute(41, "TextChanged", EventCallback.Factory.Create<string>(this, value => password = value));
                            field.AddAttribute(42, "TextExpression", (Expression<Func<string>>)(() => password));
                            field.CloseComponent();
                            if (loginError)
                            {
                                field.OpenComponent<Text>(43);
                                field.AddAttribute(44, "Color", TextColor.Danger);
                                field.AddAttribute(45, "Padding", Padding.Is1.FromLeft);
                                field.AddAttribute(46, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddMarkupContent(47, "Chybné přihlašovací jméno nebo heslo...");
                                }));
                                field.CloseComponent();
                            }
                        }));
                        body.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(48, "\r\n  ");
                    content.OpenComponent<ModalFooter>(49);
                    content.AddAttribute(50, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(51);
                        footer.AddAttribute(52, "Color", Color.Primary);
                        footer.AddAttribute(53, "Clicked", EventCallback.Factory.Create(this, Login));
                        footer.AddAttribute(54, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddMarkupContent(55, "Přihlásit");
                        }));
                        footer.CloseComponent();
                        footer.AddMarkupContent(56, "\r\n   ");
                        footer.OpenComponent<Button>(57);
                        footer.AddAttribute(58, "Color", Color.Secondary);
                        footer.AddAttribute(59, "Clicked", EventCallback.Factory.Create(this, HideLogin));
                        footer.AddAttribute(60, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(61, "Storno");
                        }));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // After rendering, the Modal instance is stored in modalLogin, which Show and
            // HideLogin call into.
            builder.AddComponentReferenceCapture(62, value => modalLogin = (Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Comes from an ancestor's cascading value, and is reassigned here after a login or logout
        /// to the principal read back from AuthenticationStateProvider.
        /// </summary>
        [CascadingParameter]
        protected ClaimsPrincipal User { get; set; }

        /// <summary>
        /// Invoked with the new principal after a successful login and with an anonymous principal
        /// after SignOut, so one handler serves both transitions.
        /// </summary>
        [Parameter]
        public Action<ClaimsPrincipal> LoginSucceeded { get; set; }

        private Modal modalLogin;

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private string loginName = "";

        private string password = "";

        /// <summary>
        /// Clears the entries and the error flag, so a reopened dialog shows neither earlier input
        /// nor an old error. Called before the first render, modalLogin is still null and the call
        /// throws NullReferenceException.
        /// </summary>
        public void Show()
        {
            modalLogin.Show();
            loginName = "";
            password = "";
            loginError = false;
        }

        /// <summary>
        /// The name is read first because User is replaced by an anonymous principal below. A
        /// ClaimsIdentity created without an authentication type reports IsAuthenticated as false,
        /// so the new state is signed out. User must already be set, or the first line throws.
        /// </summary>
        public async void SignOut()
        {
            var name = User.Identity.Name;
            HostAuthentication.SetAuthenticationState(Task.FromResult(new AuthenticationState(new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity()))));
            // Reads the state back from the provider so that User and the callback get the same
            // principal the provider now hands out.
            User = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
            LoginSucceeded?.Invoke(User);
            logger.Trace("User '" + name + "' logged out.");
        }

        private void HideLogin()
        {
            modalLogin.Hide();
        }

        [Inject]
        private IHttpContextAccessor httpContextAccessor { get; set; }

        /// <summary>
        /// Drives the red error text; set by a failed Login, cleared by Show and by a successful
        /// Login.
        /// </summary>
        private bool loginError = false;

        [Inject]
        private SignInManager<JBlazor.IdentityUser> signInManager { get; set; }

        [Inject]
        private UserManager<JBlazor.IdentityUser> userManager { get; set; }

        /// <summary>
        /// Used to replace the circuit's authentication state on login and logout.
        /// </summary>
        [Inject]
        private IHostEnvironmentAuthenticationStateProvider HostAuthentication { get; set; }

        /// <summary>
        /// Used to read back the state just set through HostAuthentication.
        /// </summary>
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        /// <summary>
        /// Verifies the credentials with CheckPasswordSignInAsync, which refuses a locked or not
        /// allowed account and counts failed attempts towards lockout, and sets the circuit's
        /// authentication state directly. An unknown user name and a wrong password lead to the same error and log
        /// message, so the two cases cannot be told apart.
        /// </summary>
        private async void Login()
        {
            // The name is copied because loginName is cleared before the trace message is written.
            var name = loginName;
            var user = await userManager.FindByNameAsync(loginName);

            // The && short-circuits, so the password check runs only for an existing user; the
            // third argument, true, makes failures count towards lockout.
            bool success = user != null && (await signInManager.CheckPasswordSignInAsync(user, password, true)).Succeeded;

            // Both fields are cleared whatever the outcome, so the credentials neither remain in
            // the component nor reappear in the boxes on the next render.
            loginName = "";
            password = "";

            if (success)
            {
                var principal = await signInManager.CreateUserPrincipalAsync(user);
                // The claims from Identity's principal are copied into an identity with the
                // non-empty authentication type "Cookies", which makes IsAuthenticated true.
                var identity = new ClaimsIdentity(principal.Claims, "Cookies");
                principal = new ClaimsPrincipal(identity);
                // Sets the User of SignInManager's HttpContext to the new principal as well.
                signInManager.Context.User = principal;
                HostAuthentication.SetAuthenticationState(Task.FromResult(new AuthenticationState(principal)));
                User = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
                loginError = false; 
                // Login is async void and is wrapped as a plain delegate, so the event callback's
                // own re-render happens when Login returns at its first await, before the result
                // is known; this call shows the result.
                StateHasChanged();
                LoginSucceeded?.Invoke(User);
                logger.Trace("User '" + name + "' signed in.");
                // The dialog is hidden only after the callback has run and the sign-in has been
                // logged.
                modalLogin.Hide();
            }
            else
            {
                // On failure the dialog stays open and re-renders with the error text under the
                // password box.
                loginError = true;
                StateHasChanged();
                logger.Info("Username or password is incorrect.");
            }
        }
    }
}
