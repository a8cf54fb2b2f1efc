// Stands in for Grasshopper 2 (Grasshopper2.Parameters.Standard): written from the plug-in's call sites, not from Grasshopper's source.
using Grasshopper2.UI;
using GrasshopperIO;

namespace Grasshopper2.Parameters.Standard;

[IoId("5d0c7e0e-3f7a-4d52-9a3b-1c0f5e2b8a11")]
public class IntegerParameter : Parameter<int>
{
    public IntegerParameter(Nomen nomen, Access access = Access.Item) : base(nomen, access) { }

    public IntegerParameter(IReader reader) : base(reader) { }
}

[IoId("7a9e2b64-0c1d-4e8f-b3a5-6d2f9c4e1b22")]
public class BooleanParameter : Parameter<bool>
{
    public BooleanParameter(Nomen nomen, Access access = Access.Item) : base(nomen, access) { }

    public BooleanParameter(IReader reader) : base(reader) { }
}

[IoId("2c4f8a1d-9b3e-4a67-8e5c-0f1d7b3a9c33")]
public class NumberParameter : Parameter<double>
{
    public NumberParameter(Nomen nomen, Access access = Access.Item) : base(nomen, access) { }

    public NumberParameter(IReader reader) : base(reader) { }
}

[IoId("9e1b5c7a-4d2f-4b83-a6e0-3c8d1f5b7e44")]
public class TextParameter : Parameter<string>
{
    public TextParameter(Nomen nomen) : base(nomen, Access.Item) { }

    public TextParameter(Nomen nomen, Access access) : base(nomen, access) { }

    /// <summary>
    /// Rebuilds a saved text parameter. The optional argument keeps the (Nomen) constructor the better one for a
    /// caller that passes a target-typed <c>new("name", "info")</c>.
    /// </summary>
    public TextParameter(IReader reader, bool saved = true) : base(reader) { }
}
