// Stands in for Grasshopper 2 (Grasshopper2.Components): written from the plug-in's call sites, not from Grasshopper's source.
using Eto.Drawing;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Grasshopper2.Components;

/// <summary>Adds a component's inputs; the standard ones are named, given a short name and a description.</summary>
public sealed class InputAdder
{
    private readonly Component _owner;

    internal InputAdder(Component owner) => _owner = owner;

    public void Add(AbstractParameter parameter, Requirement requirement = Requirement.MustExist)
    {
        parameter.Requirement = requirement;
        parameter.ParentObject = _owner;
        _owner.Parameters.Inputs.Add(parameter);
    }

    public IntegerParameter AddInteger(string name, string nickname, string info, Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Added(new IntegerParameter(new Nomen(name, info), access), nickname, requirement);

    public BooleanParameter AddBoolean(string name, string nickname, string info, Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Added(new BooleanParameter(new Nomen(name, info), access), nickname, requirement);

    public TextParameter AddText(string name, string nickname, string info, Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Added(new TextParameter(new Nomen(name, info), access), nickname, requirement);

    public NumberParameter AddNumber(string name, string nickname, string info, Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Added(new NumberParameter(new Nomen(name, info), access), nickname, requirement);

    private T Added<T>(T parameter, string nickname, Requirement requirement) where T : AbstractParameter
    {
        parameter.UserName = nickname;
        Add(parameter, requirement);
        return parameter;
    }
}

/// <summary>Adds a component's outputs.</summary>
public sealed class OutputAdder
{
    private readonly Component _owner;

    internal OutputAdder(Component owner) => _owner = owner;

    public void Add(AbstractParameter parameter)
    {
        parameter.ParentObject = _owner;
        _owner.Parameters.Outputs.Add(parameter);
    }

    public TextParameter AddText(string name, string nickname, string info, Access access = Access.Item) =>
        Added(new TextParameter(new Nomen(name, info), access), nickname);

    public IntegerParameter AddInteger(string name, string nickname, string info, Access access = Access.Item) =>
        Added(new IntegerParameter(new Nomen(name, info), access), nickname);

    public NumberParameter AddNumber(string name, string nickname, string info, Access access = Access.Item) =>
        Added(new NumberParameter(new Nomen(name, info), access), nickname);

    public BooleanParameter AddBoolean(string name, string nickname, string info, Access access = Access.Item) =>
        Added(new BooleanParameter(new Nomen(name, info), access), nickname);

    private T Added<T>(T parameter, string nickname) where T : AbstractParameter
    {
        parameter.UserName = nickname;
        Add(parameter);
        return parameter;
    }
}

/// <summary>Adds a modular component's inputs: regular ones, and ones in a tinted group, which may be hidden.</summary>
public sealed class ModularInputAdder
{
    private readonly Component _owner;

    internal ModularInputAdder(Component owner)
    {
        _owner = owner;
        RegularAdder = new InputAdder(owner);
    }

    public InputAdder RegularAdder { get; }

    public AbstractParameter this[int index] => _owner.Parameters.Input(index);

    public void Add(AbstractParameter parameter, string group, Color tint, Requirement requirement = Requirement.MustExist) =>
        RegularAdder.Add(Grouped(parameter, group, tint, false), requirement);

    public IntegerParameter AddInteger(string name, string nickname, string info, string group, Color tint,
        Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Grouped(RegularAdder.AddInteger(name, nickname, info, access, requirement), group, tint, false);

    public IntegerParameter AddHiddenInteger(string name, string nickname, string info, string group, Color tint,
        Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Grouped(RegularAdder.AddInteger(name, nickname, info, access, requirement), group, tint, true);

    public BooleanParameter AddHiddenBoolean(string name, string nickname, string info, string group, Color tint,
        Access access = Access.Item, Requirement requirement = Requirement.MustExist) =>
        Grouped(RegularAdder.AddBoolean(name, nickname, info, access, requirement), group, tint, true);

    /// <summary>
    /// The group, tint and hidden flag are dropped here and the parameter comes back unchanged.
    /// Every input or output added through the modular adders is therefore a plain, visible one in
    /// the regular list. Grasshopper 2 applies these arguments.
    /// </summary>
    internal static T Grouped<T>(T parameter, string group, Color tint, bool hidden) where T : AbstractParameter => parameter;
}

/// <summary>Adds a modular component's outputs.</summary>
public sealed class ModularOutputAdder
{
    private readonly Component _owner;

    internal ModularOutputAdder(Component owner)
    {
        _owner = owner;
        RegularAdder = new OutputAdder(owner);
    }

    public OutputAdder RegularAdder { get; }

    public AbstractParameter this[int index] => _owner.Parameters.Output(index);

    public IntegerParameter AddInteger(string name, string nickname, string info, string group, Color tint, Access access = Access.Item) =>
        ModularInputAdder.Grouped(RegularAdder.AddInteger(name, nickname, info, access), group, tint, false);
}

/// <summary>A component whose inputs and outputs come in tinted groups, some hidden.</summary>
public abstract class ModularComponent : Component
{
    protected ModularComponent(Nomen nomen) : base(nomen) { }

    /// <summary>
    /// Rebuilds a saved component. The optional argument keeps the (Nomen) constructor the better one for a caller
    /// that passes a target-typed <c>new("name", "info", …)</c>.
    /// </summary>
    protected ModularComponent(IReader reader, bool saved = true) : base(reader) { }

    protected sealed override void AddInputs(InputAdder inputs) => AddInputs(new ModularInputAdder(this));

    protected sealed override void AddOutputs(OutputAdder outputs) => AddOutputs(new ModularOutputAdder(this));

    protected abstract void AddInputs(ModularInputAdder inputs);

    protected abstract void AddOutputs(ModularOutputAdder outputs);
}
