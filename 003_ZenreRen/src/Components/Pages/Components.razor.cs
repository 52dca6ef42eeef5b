using Microsoft.AspNetCore.Components;
using System;
using System.Text;

namespace ZenreRen.Components.Pages
{
    /// <summary>
    /// Fehlerseite (<c>/Error</c>).
    /// </summary>
    [Route("/Error")]
    public class Error : ComponentBase
    {
    }

    /// <summary>
    /// Startseite (<c>/</c>).
    /// </summary>
    [Route("/")]
    public class Home : ComponentBase
    {
    }

    /// <summary>
    /// 404-Fehlerseite (<c>/not-found</c>).
    /// </summary>
    [Layout(typeof(ZenreRen.Components.Layout.MainLayout))]
    [Route("/not-found")]
    public class NotFound : ComponentBase
    {
    }

    /// <summary>
    /// SICK-Encoder Diagnoseseite (<c>/sick</c>).
    /// </summary>
    [Route("/sick")]
    public class Sick : ComponentBase, IDisposable
    {
        /// <summary>
        /// Dispose is empty here; any unsubscription from the service events has to be added in
        /// this method.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
