using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace Rentador
{
    /// <summary>
    /// Scoped per circuit. JavaScript calls OnBrowserResize by its exported name, and the call is
    /// forwarded to whichever components subscribed.
    /// </summary>
    public class BrowserResizeService
    {
        public event Func<Task> OnResize;

        [JSInvokable("OnBrowserResize")]
        public async Task OnBrowserResize()
        {
            // With no subscribers the event is null, so the call does nothing. Every subscriber's
            // task is awaited, not only the last one's.
            if (OnResize != null)
                await Task.WhenAll(OnResize.GetInvocationList().Select(handler => ((Func<Task>)handler)()));
        }
    }
}
