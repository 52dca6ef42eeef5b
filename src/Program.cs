/*
 * Configures and runs a web host for interactive server-rendered Razor components, binding CAN bus
 * options from configuration and sharing one CAN bus service instance.
 */
using ZenreRen.Components;
using ZenreRen.Options;
using ZenreRen.Services;
using ZenreRen.Services.Windows;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Add services to the container.
        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents();

        // ValidateOnStart checks the options bound from the "CanBus" section when the host starts,
        // rather than on first use.
        builder.Services.AddOptions<CanBusOptions>()
            .BindConfiguration("CanBus")
            .ValidateOnStart();

        builder.Services.AddSingleton<PcanCanService>();
        // Forwarding to the concrete registration makes both types resolve to the same single
        // instance instead of two.
        builder.Services.AddSingleton<ICanBusService>(sp => sp.GetRequiredService<PcanCanService>());

        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
        }
        app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);

        app.UseStaticFiles();
        app.UseAntiforgery();

        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        app.Run();
    }
}
