using Microsoft.Extensions.DependencyInjection;

namespace FenbeRen.Zero.Core;

public static class HostPreRunServiceExtensions
{
    /// <summary>
    /// Registers the step as a scoped IHostPreRun, so the host resolves every step in one scope.
    /// </summary>
    public static IServiceCollection AddHostPreRun<THostPreRun>(this IServiceCollection services) where THostPreRun : class, IHostPreRun
    {
        services.AddScoped<IHostPreRun, THostPreRun>();
        return services;
    }
}
