// Stand-in for the Kitana host's service registration helpers.
using Splat;

namespace DortaTor.Desktop.Kitana.DependencyInjection;

public static class ServiceRegistrationExtensions
{
    /// <summary>Registers a service created on first use; each registration for a type is one more of its services.</summary>
    public static void RegisterLazySingleton(this IMutableDependencyResolver resolver, Func<object?> factory, Type serviceType) =>
        DependencyResolverMixins.RegisterLazySingleton(resolver, factory, serviceType);
}
