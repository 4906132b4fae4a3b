using System.ComponentModel;
using System.IO;
using System.Reflection;
using Ixrito.Reveal;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// Maps form type names to <see cref="UiElement"/> types, both ways, so the writer can emit the exact
/// names the loader expects. The loader never reflects on an unchecked name - a resource could
/// otherwise name any type.
/// </summary>
public sealed class ControlRegistry
{
    /// <summary>
    /// Shared registry, prepopulated from the Ixrito assembly. FormLoader/FormWriter use it when no
    /// registry is passed.
    /// </summary>
    [Description("The shared registry, prepopulated from the Ixrito assembly. FormLoader/FormWriter use it when no registry is passed.")]
    public static ControlRegistry Default { get; } = CreateDefault();

    /// <summary>
    /// Default plus the platform components that are defined in XML and inflated on use rather than
    /// listed in code. Opt-in, because inflating runs the whole loader.
    /// </summary>
    public static ControlRegistry Platform { get; } = CreatePlatform();

    public const int MaxInflationDepth = 16;

    private static ControlRegistry CreateDefault()
    {
        var reg = new ControlRegistry();
        reg.RegisterAssembly(typeof(UiElement).Assembly);
        reg.RegisterAssembly(typeof(ControlRegistry).Assembly);
        return reg;
    }

    private static ControlRegistry CreatePlatform()
    {
        var reg = CreateDefault();
        reg.RegisterPlatformComponents();
        return reg;
    }

    /// <summary>
    /// (Re)registers the platform component names. Idempotent; safe to call on <see cref="Default"/> so
    /// that code which registers things after the static Default is built sees them resolve. Only the
    /// name is registered and the XML inflates on use, so an unused component costs no file access.
    /// </summary>
    public void RegisterPlatformComponents()
    {
        // One counter is shared by every factory in this call, so nesting through any mix of
        // components counts toward the limit. AsyncLocal keeps separate async flows from adding to
        // each other's depth.
        var depth = new AsyncLocal<int>();
        foreach (var id in ComponentLibrary.Names)
        {
            var name = ComponentNames.For(id);
            // Copies the loop variable so each closure keeps its own id.
            var componentId = id;
            RegisterFactory(name, () =>
            {
                // The check runs before incrementing, so inflation reaches 17 levels (0 through
                // 16) before a cycle is reported instead of overflowing the stack.
                if (depth.Value > MaxInflationDepth)
                    throw new MarkupException(
                        $"Component reference cycle detected while inflating '{name}'.");
                depth.Value++;
                try
                {
                    var doc = ComponentLibrary.Load(componentId);
                    return new ComponentInstance(name,
                        new FormLoader(this).Load(doc), doc.Inputs, doc.Outputs, doc.Events);
                }
                finally
                {
                    // Decrements in finally so a failed load does not leave the depth raised for
                    // later inflations.
                    depth.Value--;
                }
            });
        }
    }

    /// <summary>
    /// Names are matched case-insensitively; types map back to the last name registered for them.
    /// </summary>
    private readonly Dictionary<string, Type> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Type, string> _byType = new();
    private readonly Dictionary<string, Func<UiElement>> _factories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Register every concrete, default-constructible <see cref="UiElement"/> exported by the
    /// assembly, under its simple name (a later registration replaces an earlier one under the same
    /// name).
    /// </summary>
    public RegisterResult RegisterAssembly(Assembly assembly)
        => RegisterAssembly(assembly, replaceExisting: true);

    /// <summary>
    /// Register an assembly's controls. When <paramref name="replaceExisting"/> is false, an existing
    /// registration under the same name is kept and the incoming type is reported rather than
    /// registered. Returns what took and what lost.
    /// </summary>
    public RegisterResult RegisterAssembly(Assembly assembly, bool replaceExisting)
    {
        var registered = new List<string>();
        var collisions = new List<NameCollision>();
        foreach (var type in SafeExportedTypes(assembly))
        {
            // Abstract types and types without a public parameterless constructor are skipped
            // because CreateInstance builds through Activator with no arguments.
            if (type.IsAbstract || !type.IsAssignableTo(typeof(UiElement)) || !HasParameterlessCtor(type))
                continue;
            // Re-registering the same type under its own name is not a collision.
            if (!replaceExisting && _byName.TryGetValue(type.Name, out var existing) && existing != type)
            {
                collisions.Add(new NameCollision(type.Name, existing, type));
                continue;
            }
            Register(type.Name, type);
            registered.Add(type.Name);
        }
        return new RegisterResult(registered, collisions);
    }

    /// <summary>
    /// Exported types that actually load. Assembly.GetExportedTypes throws ReflectionTypeLoadException
    /// when one dependency is missing; the public types that did load are still returned.
    /// </summary>
    public static IReadOnlyList<Type> SafeExportedTypes(Assembly assembly)
    {
        try { return assembly.GetExportedTypes(); }
        catch (ReflectionTypeLoadException ex)
        {
            var usable = new List<Type>();
            // ex.Types holds null for each type that failed to load; OfType drops those.
            usable.AddRange(ex.Types.OfType<Type>().Where(t => t.IsPublic));
            return usable;
        }
        catch (Exception ex) when (ex is TypeLoadException or FileNotFoundException
                                       or FileLoadException or BadImageFormatException)
        {
            // An assembly whose dependency cannot load has no known controls, which is not fatal.
            return Array.Empty<Type>();
        }
    }

    private static bool HasParameterlessCtor(Type type)
    {
        // Resolving the constructor can itself trigger a dependency load, so load failures mean
        // "not constructible" instead of aborting the scan.
        try { return type.GetConstructor(Type.EmptyTypes) is not null; }
        catch (Exception ex) when (ex is TypeLoadException or FileNotFoundException or FileLoadException)
        { return false; }
    }

    public void Register(string name, Type type)
    {
        if (!type.IsAssignableTo(typeof(UiElement))) throw new ArgumentException($"{type.FullName} is not a UiElement.", nameof(type));
        // The reverse entry is overwritten too, so a type registered under two names reports the
        // later one from NameOf.
        _byName[name] = type;
        _byType[type] = name;
    }

    public void Register<T>() where T : UiElement, new()
        => Register(typeof(T).Name, typeof(T));

    /// <summary>
    /// A control built from a factory rather than its type.
    /// </summary>
    public void RegisterFactory(string name, Func<UiElement> factory) => _factories[name] = factory;

    /// <summary>
    /// Remove every factory binding. The registry is stateful and the platform registry is shared, so
    /// a composition root that installs a different adapter must reset first or the previous
    /// composition's factories shadow the latest.
    /// </summary>
    public void ClearFactories() => _factories.Clear();

    /// <summary>Registered factory names.</summary>
    public IEnumerable<string> Factories() => _factories.Keys;

    /// <summary>
    /// Checks factories as well as types, unlike Resolve, which sees types only.
    /// </summary>
    public bool IsRegistered(string name) => _factories.ContainsKey(name) || _byName.ContainsKey(name);

    public Type? Resolve(string name) => _byName.GetValueOrDefault(name);

    public string? NameOf(Type type) => _byType.GetValueOrDefault(type);

    /// <summary>
    /// Every registered (name, type) pair except factory bindings.
    /// </summary>
    public IEnumerable<(string Name, Type Type)> All() => _byName.Select(pair => (pair.Key, pair.Value));

    public UiElement CreateInstance(string typeName)
    {
        // A factory wins over a type registered under the same name.
        if (_factories.TryGetValue(typeName, out var factory)) return factory();
        return (UiElement)Activator.CreateInstance(Resolve(typeName)
            ?? throw new MarkupException($"Control type '{typeName}' is not registered. Register it on the ControlRegistry (RegisterAssembly for a whole assembly)."))!;
    }
}

/// <summary>What <see cref="ControlRegistry.RegisterAssembly(Assembly, bool)"/> took and what lost.</summary>
public sealed record RegisterResult(IReadOnlyList<string> Registered, IReadOnlyList<NameCollision> Collisions)
{
    public bool HasLosers => Collisions.Count > 0;
}

/// <summary>A name this assembly offered that another assembly already owned.</summary>
public sealed record NameCollision(string Name, Type Existing, Type Incoming)
{
    public override string ToString()
        => $"{Name}: kept {Existing.FullName}, did not register {Incoming.FullName}";
}
