// Stands in for Grasshopper 2 (Grasshopper2.Framework): written from the plug-in's call sites, not from Grasshopper's source.
using System.Reflection;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;

namespace Grasshopper2.Framework;

/// <summary>A plug-in's own class: made once when its assembly is loaded, then told so through <see cref="OnLoaded"/>.</summary>
public abstract class Plugin
{
    public virtual IIcon? Icon => null;

    /// <summary>Called once the plug-in's objects are registered.</summary>
    public virtual void OnLoaded() { }
}

/// <summary>
/// Loads plug-in assemblies: registers every class with an IoId (so saved objects can be rebuilt), lists the components
/// by their names, and makes and loads each <see cref="Plugin"/>.
/// </summary>
public sealed class ComponentServer
{
    private readonly Dictionary<Guid, Type> _types = new();
    private readonly List<(Nomen Nomen, Type Type)> _components = new();
    private readonly List<Plugin> _plugins = new();

    public ComponentServer() => Register(typeof(ComponentServer).Assembly);

    public IReadOnlyList<Plugin> Plugins => _plugins;

    /// <summary>The components, by tab, panel, rank, order and name.</summary>
    public IEnumerable<Nomen> Components => _components.Select(c => c.Nomen)
        .OrderBy(n => n.Chapter).ThenBy(n => n.Section).ThenBy(n => n.Rank).ThenBy(n => n.Order).ThenBy(n => n.Name);

    public void Load(Assembly assembly)
    {
        Register(assembly);
        foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Plugin)) && !t.IsAbstract))
        {
            var plugin = (Plugin)Activator.CreateInstance(type)!;
            _plugins.Add(plugin);
            plugin.OnLoaded();
        }
    }

    /// <summary>A new component, by its name.</summary>
    public Component CreateComponent(string name) =>
        (Component)Activator.CreateInstance(_components.First(c => c.Nomen.Name == name).Type)!;

    /// <summary>Rebuilds a saved object through the (IReader) constructor of the class with its IoId.</summary>
    public DocumentObject Create(Guid ioId, IReader reader) =>
        _types.TryGetValue(ioId, out var type)
            ? (DocumentObject)Activator.CreateInstance(type, reader)!
            : throw new InvalidDataException($"No loaded class has the IoId {ioId}.");

    private void Register(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            if (IoIdAttribute.Of(type) is not { } id) continue;
            _types[id] = type;
            if (type.IsSubclassOf(typeof(Component)) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) is not null)
                _components.Add((((Component)Activator.CreateInstance(type)!).Nomen, type));
        }
    }
}
