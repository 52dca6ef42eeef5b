using Microsoft.AspNetCore.Components;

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
