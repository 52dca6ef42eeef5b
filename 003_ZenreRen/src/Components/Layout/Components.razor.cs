using Microsoft.AspNetCore.Components;

namespace ZenreRen.Components.Layout
{
    /// <summary>
    /// These layout classes add no code of their own to their Razor markup.
    /// </summary>
    public class MainLayout : LayoutComponentBase
    {
    }

    public class NavMenu : ComponentBase
    {
    }

    public class ReconnectModal : ComponentBase
    {
    }
}
