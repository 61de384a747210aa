/*
 * Builds the root component tree: authentication state cascades to a Blazorise theme with square
 * corners, which wraps a router over the assembly that holds Program. Matched routes render
 * through authorization checks in MainLayout, and unmatched ones show a short message in the same
 * layout. Each fragment is a lambda that captures the fragments declared above it, so they are
 * written innermost first and only the outermost is rendered into the builder.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Rentador
{
    public class App : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The Router passes the matched RouteData into this fragment, and AuthorizeRouteView
            // applies the page's authorization rules before rendering it inside MainLayout.
            RenderFragment<RouteData> found = routeData => foundBuilder =>
            {
                foundBuilder.OpenComponent<AuthorizeRouteView>(8);
                foundBuilder.AddAttribute(9, "RouteData", RuntimeHelpers.TypeCheck<RouteData>(routeData));
                foundBuilder.AddAttribute(10, "DefaultLayout", RuntimeHelpers.TypeCheck<Type>(typeof(Rentador.Shared.MainLayout)));
                foundBuilder.CloseComponent();
            };

            RenderFragment notFoundContent = contentBuilder =>
            {
                contentBuilder.AddMarkupContent(15, "<p>Sorry, there's nothing at this address.</p>");
            };

            // LayoutView wraps the not-found message in MainLayout, so missing pages keep the
            // site's layout.
            RenderFragment notFound = notFoundBuilder =>
            {
                notFoundBuilder.OpenComponent<LayoutView>(12);
                notFoundBuilder.AddAttribute(13, "Layout", RuntimeHelpers.TypeCheck<Type>(typeof(Rentador.Shared.MainLayout)));
                notFoundBuilder.AddAttribute(14, "ChildContent", notFoundContent);
                notFoundBuilder.CloseComponent();
            };

            RenderFragment router = routerBuilder =>
            {
                // The Router looks for routable components in the assembly that contains Program.
                routerBuilder.OpenComponent<Router>(5);
                routerBuilder.AddAttribute(6, "AppAssembly", RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(Program).Assembly));
                routerBuilder.AddAttribute(7, "Found", found);
                routerBuilder.AddAttribute(11, "NotFound", notFound);
                routerBuilder.CloseComponent();
            };

            RenderFragment themed = themeBuilder =>
            {
                themeBuilder.OpenComponent<Blazorise.ThemeProvider>(2);
                themeBuilder.AddAttribute(3, "Theme", RuntimeHelpers.TypeCheck<Blazorise.Theme>(new Blazorise.Theme { IsRounded = false }));
                themeBuilder.AddAttribute(4, "ChildContent", router);
                themeBuilder.CloseComponent();
            };

            // Sequence numbers 0 to 15 are spread over the nested fragments in nesting order. They
            // must stay fixed literals so the renderer can match frames between renders.
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", themed);
            builder.CloseComponent();
        }
    }
}
