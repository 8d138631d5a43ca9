// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Reflection;

namespace Utilities.DotNet.Services;

/// <summary>
/// Gives access to the program-wide services. Nothing is registered by hand: a service is provided by
/// the one class deriving from <see cref="AutoRegisteredGlobalService{T}"/>, found among the
/// assemblies of the program.
/// </summary>
public static class ServiceProvider
{
    /// <summary>
    /// Gets the single instance of the global service <typeparamref name="T"/>, creating it on first
    /// use.
    /// </summary>
    /// <exception cref="InvalidOperationException">No class, or more than one, provides the service.</exception>
    public static T GetGlobalService<T>() where T : class
    {
        lock (s_lock)
        {
            if (s_instances.TryGetValue(typeof(T), out object? instance))
            {
                return (T)instance;
            }

            Type implementationType = FindImplementation(typeof(T));
            T service = (T)Activator.CreateInstance(implementationType, nonPublic: true)!;
            s_instances.Add(typeof(T), service);
            return service;
        }
    }

    /// <summary>
    /// Looks for the class providing <paramref name="serviceType"/>: first in the loaded assemblies,
    /// then in the assemblies they reference (loading them), and last in the assemblies found beside
    /// the program.
    /// </summary>
    private static Type FindImplementation(Type serviceType)
    {
        ScanAll(AppDomain.CurrentDomain.GetAssemblies());

        while (!s_implementations.ContainsKey(serviceType))
        {
            List<Assembly> referenced = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetReferencedAssemblies())
                .Where(n => !s_scannedAssemblies.Contains(n.FullName))
                .Select(TryLoad)
                .OfType<Assembly>()
                .Where(a => !s_scannedAssemblies.Contains(a.FullName ?? string.Empty))
                .ToList();
            if (referenced.Count == 0)
            {
                break;
            }

            ScanAll(referenced);
        }

        if (!s_implementations.ContainsKey(serviceType))
        {
            ScanAll(Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll")
                .Select(path => TryGetAssemblyName(path) is AssemblyName name ? TryLoad(name) : null)
                .OfType<Assembly>()
                .ToList());
        }

        List<Type> found = s_implementations.GetValueOrDefault(serviceType) ?? [];
        return found.Count switch
        {
            1 => found[0],
            0 => throw new InvalidOperationException($"No class provides the global service '{serviceType.FullName}'"),
            _ => throw new InvalidOperationException($"Several classes provide the global service '{serviceType.FullName}': " +
                                                     string.Join(", ", found.Select(t => t.FullName))),
        };
    }

    /// <summary>
    /// Records the service classes of the assemblies not scanned yet. Only assemblies referencing this
    /// library can hold such classes.
    /// </summary>
    private static void ScanAll(IEnumerable<Assembly> assemblies)
    {
        string ownName = typeof(ServiceProvider).Assembly.GetName().Name!;
        foreach (Assembly assembly in assemblies)
        {
            if (assembly.IsDynamic || !s_scannedAssemblies.Add(assembly.FullName ?? string.Empty) ||
                !assembly.GetReferencedAssemblies().Any(n => n.Name == ownName))
            {
                continue;
            }

            foreach (Type type in GetTypes(assembly).Where(t => t is { IsClass: true, IsAbstract: false, ContainsGenericParameters: false }))
            {
                for (Type? baseType = type.BaseType; baseType is not null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(AutoRegisteredGlobalService<>))
                    {
                        Type serviceType = baseType.GenericTypeArguments[0];
                        if (!s_implementations.TryGetValue(serviceType, out List<Type>? implementations))
                        {
                            implementations = [];
                            s_implementations.Add(serviceType, implementations);
                        }

                        implementations.Add(type);
                        break;
                    }
                }
            }
        }
    }

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }

    private static AssemblyName? TryGetAssemblyName(string path)
    {
        try
        {
            return AssemblyName.GetAssemblyName(path);
        }
        catch (Exception e) when (e is BadImageFormatException or FileLoadException or FileNotFoundException)
        {
            return null;
        }
    }

    private static Assembly? TryLoad(AssemblyName name)
    {
        try
        {
            return Assembly.Load(name);
        }
        catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            return null;
        }
    }

    private static readonly object s_lock = new();
    private static readonly Dictionary<Type, object> s_instances = [];
    private static readonly Dictionary<Type, List<Type>> s_implementations = [];
    private static readonly HashSet<string> s_scannedAssemblies = new(StringComparer.Ordinal);
}
