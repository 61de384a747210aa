using System;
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
            // With no subscribers the event is null, so the call does nothing.
            if (OnResize != null)
                await OnResize.Invoke();
        }
    }
}
