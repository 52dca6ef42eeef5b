using Microsoft.AspNetCore.Components;

namespace ZenreRen.Components
{
    /// <summary>
    /// These are empty partial counterparts to the Razor markup of the same names.
    /// </summary>
    public partial class App : ComponentBase
    {
    }

    public partial class Routes : ComponentBase
    {
    }

    public partial class _Imports
    {
    }
}
