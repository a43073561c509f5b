// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls,
// plus the platform's container scan (AddPlugin) that creates the plug-in's classes from these attributes.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BRAVANIA.Plugin.SDK.Registration;

/// <summary>One shared instance of the class, resolvable as itself.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SingletonAttribute : Attribute;

/// <summary>One shared instance of the class, resolvable as itself and as <typeparamref name="TService"/>.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class SingletonAttribute<TService> : Attribute;

/// <summary>A new instance of the class on every resolution.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class TransientAttribute : Attribute;

public static class PluginServiceCollectionExtensions
{
    /// <summary>
    /// Registers the assembly's concrete classes: [Singleton] and every runtime participant as a singleton of
    /// itself, each [Singleton&lt;T&gt;] as that same instance behind T (participants also behind
    /// <see cref="IBravaniaRuntimeParticipant"/>), [Transient] as a transient of itself; plus <c>Lazy&lt;T&gt;</c>.
    /// A class already registered as itself is skipped, so a second call adds nothing.
    /// </summary>
    public static IServiceCollection AddPlugin(this IServiceCollection services, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assembly);
        services.TryAdd(ServiceDescriptor.Transient(typeof(Lazy<>), typeof(LazyService<>)));
        foreach (var type in LoadableTypes(assembly))
        {
            if (!TryReadRegistration(type, out var singleton, out var transient, out var mappedServices)) continue;
            if ((!singleton && !transient) || services.Any(d => d.ServiceType == type)) continue;
            if (!singleton)
            {
                services.AddTransient(type);
                continue;
            }
            services.AddSingleton(type);
            foreach (var service in mappedServices)
                services.AddSingleton(service, sp => sp.GetRequiredService(type));
        }
        return services;
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
    }

    /// <summary>False for a type whose attributes or interfaces cannot be loaded (e.g. WPF types off Windows).</summary>
    private static bool TryReadRegistration(Type type, out bool singleton, out bool transient, out List<Type> mappedServices)
    {
        singleton = transient = false;
        mappedServices = [];
        try
        {
            if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition) return true;
            foreach (var attribute in type.GetCustomAttributes(inherit: false))
            {
                var attributeType = attribute.GetType();
                if (attribute is SingletonAttribute) singleton = true;
                else if (attribute is TransientAttribute) transient = true;
                else if (attributeType.IsGenericType && attributeType.GetGenericTypeDefinition() == typeof(SingletonAttribute<>))
                {
                    singleton = true;
                    var service = attributeType.GetGenericArguments()[0];
                    if (service != type && !mappedServices.Contains(service)) mappedServices.Add(service);
                }
            }
            if (typeof(IBravaniaRuntimeParticipant).IsAssignableFrom(type))
            {
                singleton = true;
                if (!mappedServices.Contains(typeof(IBravaniaRuntimeParticipant))) mappedServices.Add(typeof(IBravaniaRuntimeParticipant));
            }
            return true;
        }
        catch (Exception ex) when (ex is TypeLoadException or IOException or BadImageFormatException or NotSupportedException or CustomAttributeFormatException)
        {
            return false;
        }
    }

    /// <summary>Resolves <typeparamref name="T"/> from the container on first <see cref="Lazy{T}.Value"/>.</summary>
    private sealed class LazyService<T>(IServiceProvider provider) : Lazy<T>(() => provider.GetRequiredService<T>()) where T : notnull;
}
