using Microsoft.AspNetCore.Components;

namespace ZenreRen.Components.Layout
{
    /// <summary>
    /// These layout classes add no code of their own to their Razor markup.
    /// </summary>
    public partial class MainLayout : LayoutComponentBase
    {
    }

    public partial class NavMenu : ComponentBase
    {
    }

    public partial class ReconnectModal : ComponentBase
    {
    }
}
