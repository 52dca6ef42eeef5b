using Microsoft.AspNetCore.Components;

namespace ZenreRen.Components
{
    /// <summary>
    /// These are empty partial counterparts to the Razor markup of the same names.
    /// </summary>
    public class App : ComponentBase
    {
    }

    public class Routes : ComponentBase
    {
    }

    public class _Imports
    {
    }
}
