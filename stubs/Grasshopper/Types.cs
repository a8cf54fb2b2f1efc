// Stands in for Grasshopper 1 (Grasshopper.Kernel.Types): the goo that wraps every value in a parameter, written from
// the project's call sites.
using System;
using System.Globalization;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Types;

public interface IGH_Goo : GH_ISerializable
{
    bool IsValid { get; }
    string TypeName { get; }
    string TypeDescription { get; }
    IGH_Goo Duplicate();
    /// <summary>Takes the value of <paramref name="source"/> (a goo or a plain value) when it can be converted.</summary>
    bool CastFrom(object source);
    bool CastTo<Q>(out Q target);
    object ScriptVariable();
}

public abstract class GH_Goo<T> : IGH_Goo
{
    protected GH_Goo() { }
    protected GH_Goo(T value) => Value = value;

    public T Value { get; set; }
    public virtual bool IsValid => Value != null;
    public virtual string TypeName => typeof(T).Name;
    public virtual string TypeDescription => TypeName;
    public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
    public object ScriptVariable() => Value;
    public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Every goo here converts through Convert.ChangeType with the invariant culture, so a
    /// GH_Integer cast from 2.5 holds 2 (rounded to even). Grasshopper's GH_Integer, GH_Number,
    /// GH_Boolean and GH_String each override CastFrom with their own conversions.
    /// </summary>
    public virtual bool CastFrom(object source)
    {
        if (source is IGH_Goo goo) source = goo.ScriptVariable();
        if (!TryConvert(source, out T value)) return false;
        Value = value;
        return true;
    }

    public virtual bool CastTo<Q>(out Q target) => TryConvert(Value, out target);

    /// <summary>A value of the type as it is; text and numbers through invariant conversion.</summary>
    private static bool TryConvert<TOut>(object source, out TOut target)
    {
        target = default;
        if (source is TOut same)
        {
            target = same;
            return true;
        }
        if (!(source is IConvertible) || !typeof(IConvertible).IsAssignableFrom(typeof(TOut))) return false;
        try { target = (TOut)Convert.ChangeType(source, typeof(TOut), CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return false; }
        return true;
    }

    public virtual bool Write(GH_IWriter writer)
    {
        writer.SetString("value", ToString());
        return true;
    }

    public virtual bool Read(GH_IReader reader) => CastFrom(reader.GetString("value"));
}

public class GH_Integer : GH_Goo<int>
{
    public GH_Integer() { }
    public GH_Integer(int value) : base(value) { }
    public override string TypeName => "Integer";
}

public class GH_Number : GH_Goo<double>
{
    public GH_Number() { }
    public GH_Number(double value) : base(value) { }
    public override string TypeName => "Number";
    public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);
}

public class GH_Boolean : GH_Goo<bool>
{
    public GH_Boolean() { }
    public GH_Boolean(bool value) : base(value) { }
    public override string TypeName => "Boolean";
}

public class GH_String : GH_Goo<string>
{
    public GH_String() { }
    public GH_String(string value) : base(value) { }
    public override string TypeName => "Text";
}
