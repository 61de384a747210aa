/*
 * Periodically rechecks the signed-in user of a Blazor Server circuit against the identity store.
 * The base provider calls ValidateAuthenticationStateAsync once per RevalidationInterval. Each
 * call opens a new service scope, resolves a UserManager from it and compares the principal's
 * security stamp claim with the stamp stored for the user. A false result makes the base class
 * replace the state with an anonymous user.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Rentador.Areas.Identity
{
    public class RevalidatingIdentityAuthenticationStateProvider<TUser>
        : RevalidatingServerAuthenticationStateProvider where TUser : class
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IdentityOptions _options;

        public RevalidatingIdentityAuthenticationStateProvider(
            ILoggerFactory loggerFactory,
            IServiceScopeFactory scopeFactory,
            IOptions<IdentityOptions> optionsAccessor)
            : base(loggerFactory)
        {
            _scopeFactory = scopeFactory;
            // The options are read once here, so later changes to the stamp claim type are not
            // seen.
            _options = optionsAccessor.Value;
        }

        /// <summary>
        /// With thirty minutes between checks, a changed stamp can take up to that long to end a
        /// circuit's login.
        /// </summary>
        protected override TimeSpan RevalidationInterval 
            => TimeSpan.FromMinutes(30);

        protected override async Task<bool> ValidateAuthenticationStateAsync(
            AuthenticationState authenticationState, CancellationToken cancellationToken)
        {
            // Get the user manager from a new scope to ensure it fetches fresh data
            var scope = _scopeFactory.CreateScope();
            try
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TUser>>();
                return await ValidateSecurityStampAsync(userManager, authenticationState.User);
            }
            finally
            {
                // Async disposal is preferred so that scoped services with async cleanup are
                // released properly.
                if (scope is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                else
                {
                    scope.Dispose();
                }
            }
        }

        private async Task<bool> ValidateSecurityStampAsync(UserManager<TUser> userManager, ClaimsPrincipal principal)
        {
            var user = await userManager.GetUserAsync(principal);
            // A user that no longer exists in the store fails validation.
            if (user == null)
            {
                return false;
            }
            else if (!userManager.SupportsUserSecurityStamp)
            {
                // With no stamp support there is nothing to compare, so any user who still exists
                // passes.
                return true;
            }
            else
            {
                var principalStamp = principal.FindFirstValue(_options.ClaimsIdentity.SecurityStampClaimType);
                var userStamp = await userManager.GetSecurityStampAsync(user);
                // A missing claim gives null, which matches only if the stored stamp is also null.
                return principalStamp == userStamp;
            }
        }
    }
}
