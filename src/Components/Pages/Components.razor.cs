using Microsoft.AspNetCore.Components;
using System;
using System.Text;

namespace ZenreRen.Components.Pages
{
    /// <summary>
    /// Fehlerseite (<c>/Error</c>).
    /// </summary>
    [Route("/Error")]
    public partial class Error : ComponentBase
    {
    }
}
