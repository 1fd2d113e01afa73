namespace FenbeRen.Zero.Core;

/// <summary>
/// A step that the host runs in a scope before first use, in ascending Priority order.
/// </summary>
public interface IHostPreRun
{
    int Priority { get; }

    Task DoAsync(IServiceProvider sp);
}
