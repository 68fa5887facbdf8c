using System;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering;

namespace WorkspaceAdminTools.Services;

// On macOS, render on a managed 60 fps timer source instead of the platform's own render loop.
// Other platforms keep their default.
internal static class MacManagedRenderTimer
{
    internal static AppBuilder UseManagedMacRenderTimer(this AppBuilder builder)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return builder;
        }

        // Reads the initializer already configured, so a platform must be chosen before this call
        // or it throws.
        Action initialize = builder.WindowingSubsystemInitializer
            ?? throw new InvalidOperationException("Configure the platform before its render timer.");
        string subsystemName = builder.WindowingSubsystemName ?? "Avalonia.Native";
        // The replacement initializer swaps in the resolver before the platform's own initializer
        // runs, so the platform's lookups of the render loop are answered by the managed timer.
        return builder.UseWindowingSubsystem(() =>
        {
            IAvaloniaDependencyResolver inner = AvaloniaLocator.Current;
            AvaloniaLocator.Current = new Resolver(inner);
            initialize();
        }, subsystemName);
    }

    internal sealed class Resolver(IAvaloniaDependencyResolver inner) : IAvaloniaDependencyResolver
    {
        private IRenderTimer? _timer;

        /// <summary>
        /// Builds the timer once on first request (Avalonia builds its render loop from it) and
        /// returns that same instance afterwards; every other service passes through unchanged.
        /// </summary>
        public object? GetService(Type type) => type == typeof(IRenderTimer)
            ? _timer ??= new DefaultRenderTimer(60)
            : inner.GetService(type);
    }
}
