#pragma warning disable 1591

namespace Rentador
{
    using Microsoft.AspNetCore.Components;
    using Rentador.Shared;
    using Blazorise;
    using Blazorise.DataGrid;
    using Blazorise.Icons.FontAwesome;
    using Blazorise.Bootstrap;

    public class _Imports
    {
        #pragma warning disable 1998
        protected void Execute()
        {
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
