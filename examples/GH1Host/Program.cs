// The host's part for the Grasshopper 1 plug-in, over the stand-in stubs/Grasshopper: loads the plug-in assembly
// through the component server as Grasshopper does when it starts, prints what the plug-in registered, then runs a
// script of document actions, one a line, from the file given or from standard input ("#" starts a comment line):
//   add <id> <Display Name>           place an object by its display name
//   set <id>.<Input> v1,v2,...        the input's persistent values (none: left empty)
//   wire <id>.<Output> <id>.<Input>   wire an output into an input
//   solve <ms>                        run a solution, then serve scheduled solutions and idle work for ms
//   print <id> [<id> ...]             outputs by branch, Message and runtime messages
//   menu <id>[.<Param>]               the context menu, item by item, nested ones indented
//   click <id>[.<Param>] "<item>"     perform a menu item (or pick a row of a menu's list); nested: "Parent/Item"
//   save <file> / open <file>         write / read the document through GH_IO
//   context <Unloaded|Loaded|...>     tell every object that the document's context changed (Grasshopper unloads a
//                                     document when another one is shown, and loads it again when it is shown again)
//   old <id> <guid> <In:type ...> | <Out:type ...>
//                                     place an object of a plug-in's older version as an old document holds it: its
//                                     GUID and parameters (type bool, int, number or text; pin, pwm or servo: an int
//                                     with the Servo and PWM flags of an old write pin)
//   upgrade                           replace each object that a loaded upgrader upgrades from, as Grasshopper does
//                                     when it opens an old document, and print its successor's inputs and wires
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace GH1Host;

public static class Program
{
    public static int Main(string[] args)
    {
        Host.Load(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firefly2.GH1.dll")), Console.Out);
        var host = new Host(Console.Out);
        var script = args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
        int failed = 0;
        foreach (var line in script)
        {
            try { host.Run(line); }
            catch (Exception ex)
            {
                failed++;
                Console.WriteLine("  error: " + (ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).Message);
            }
        }
        host.Document.ChangeContext(GH_DocumentContext.Close);
        return failed == 0 ? 0 : 1;
    }
}

/// <summary>One open document and the script's names for its objects.</summary>
public sealed class Host
{
    private readonly TextWriter _out;
    private readonly Dictionary<string, Guid> _ids = new Dictionary<string, Guid>();

    public Host(TextWriter output) => _out = output;

    public GH_Document Document { get; private set; } = new GH_Document();

    /// <summary>Loads the plug-in through the component server and prints what it registered.</summary>
    public static void Load(Assembly plugin, TextWriter output)
    {
        var server = Instances.ComponentServer;
        if (!server.LoadAssembly(plugin))
        {
            output.WriteLine($"{plugin.GetName().Name}: the plug-in stopped its own loading");
            return;
        }
        foreach (var info in server.Libraries)
            output.WriteLine($"Plug-in: {info.Name} by {info.AuthorName} ({info.AuthorContact}), id {info.Id}, icon {(info.Icon == null ? "none" : "yes")}");
        foreach (var category in server.CategoryShortNames.Keys.Union(server.CategorySymbolNames.Keys).Union(server.CategoryIcons.Keys))
        {
            var symbol = server.CategorySymbolNames.TryGetValue(category, out var c) ? c.ToString() : "none";
            var shortName = server.CategoryShortNames.TryGetValue(category, out var n) ? n : "none";
            output.WriteLine($"Category \"{category}\": symbol {symbol}, short name {shortName}, icon {(server.CategoryIcons.ContainsKey(category) ? "yes" : "none")}");
        }
        output.WriteLine($"Objects: {server.ObjectProxies.Count}, upgraders: {server.Upgraders.Count}");
        var objects = server.ObjectProxies.Select(p => server.EmitObject(p.Guid));
        foreach (var group in objects.GroupBy(o => o.Category + " / " + o.SubCategory).OrderBy(g => g.Key))
            output.WriteLine($"  {group.Key}: {string.Join(", ", group.Select(o => o.Name).OrderBy(n => n))}");
    }

    /// <summary>Runs one line of a script.</summary>
    public void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        _out.WriteLine("> " + line);
        int space = line.IndexOf(' ');
        var rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        switch (space < 0 ? line : line.Substring(0, space))
        {
            case "add": Add(rest); break;
            case "set": Set(rest); break;
            case "wire":
                var (_, source, target) = Target(rest, outputsFirst: true);
                Target(target, outputsFirst: false).Param.AddSource(source);
                break;
            case "solve":
                Document.NewSolution(false);
                Document.RunFor(int.Parse(rest));
                break;
            case "print":
                foreach (var id in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Print(id);
                break;
            case "menu":
                var (obj, param, _) = Target(rest, outputsFirst: false);
                foreach (var entry in Entries(Menu(param ?? obj).Items, string.Empty, "  ")) _out.WriteLine(entry.Line);
                break;
            case "click": Click(rest); break;
            case "save":
                var archive = new GH_Chunk();
                Document.Write(archive);
                File.WriteAllText(rest, archive.ToText());
                break;
            case "open": Open(rest); break;
            case "context": Document.ChangeContext((GH_DocumentContext)Enum.Parse(typeof(GH_DocumentContext), rest)); break;
            case "old": Old(rest); break;
            case "upgrade": Upgrade(); break;
            default: throw new ArgumentException("unknown command: " + line);
        }
    }

    private void Add(string text)
    {
        int space = text.IndexOf(' ');
        var name = text.Substring(space + 1).Trim();
        var proxy = Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => p.Name == name)
                    ?? throw new ArgumentException($"no object named \"{name}\"");
        var obj = Instances.ComponentServer.EmitObject(proxy.Guid);
        Document.AddObject(obj, false);
        _ids[text.Substring(0, space)] = obj.InstanceGuid;
    }

    /// <summary>Replaces an input's persistent data with the comma-separated values, as typed into it, and expires it.</summary>
    private void Set(string text)
    {
        var (_, param, values) = Target(text, outputsFirst: false);
        var setter = param.GetType().GetMethod("SetPersistentData") ?? throw new ArgumentException($"{param.Name} holds no values of its own");
        setter.Invoke(param, new object[] { values.Length == 0 ? new object[0] : values.Split(',').Select(v => (object)v.Trim()).ToArray() });
        param.ExpireSolution(false);
    }

    private void Print(string id)
    {
        var obj = Find(id);
        foreach (var output in Outputs(obj))
        {
            var data = output.VolatileData;
            if (data.PathCount == 0) _out.WriteLine($"  {id}.{output.Name}: (none)");
            foreach (var path in data.Paths)
            {
                var items = data.get_Branch(path).Cast<object>().Select(v => v?.ToString().Replace("\r", @"\r").Replace("\n", @"\n") ?? "null");
                _out.WriteLine($"  {id}.{output.Name} {path}: {string.Join(", ", items)}");
            }
        }
        if (obj is IGH_Component component && !string.IsNullOrEmpty(component.Message))
            _out.WriteLine($"  {id} message: {component.Message}");
        if (obj is IGH_ActiveObject active)
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark, GH_RuntimeMessageLevel.Blank })
                foreach (var message in active.RuntimeMessages(level))
                    _out.WriteLine($"  {id} {level.ToString().ToLowerInvariant()}: {message}");
    }

    private void Click(string text)
    {
        var (obj, param, item) = Target(text, outputsFirst: false);
        item = item.Trim('"');
        var entry = Entries(Menu(param ?? obj).Items, string.Empty, string.Empty).FirstOrDefault(e => e.Path == item);
        (entry.Click ?? throw new ArgumentException($"no menu item \"{item}\""))();
    }

    /// <summary>Closes the document and opens the one in the file, rebuilt through the component server, then solves it.</summary>
    private void Open(string file)
    {
        Document.ChangeContext(GH_DocumentContext.Close);
        var document = new GH_Document();
        document.Read(GH_Chunk.FromText(File.ReadAllText(file)));
        Document = document;
        Document.ChangeContext(GH_DocumentContext.Loaded);
        Document.NewSolution(false);
    }

    private void Old(string text)
    {
        var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int bar = Array.IndexOf(words, "|");
        var old = new OldObject(new Guid(words[1]), words.Skip(2).Take(bar - 2), words.Skip(bar + 1));
        Document.AddObject(old, false);
        _ids[words[0]] = old.InstanceGuid;
    }

    private void Upgrade()
    {
        var upgraded = new List<(string Id, Guid From, IGH_DocumentObject Successor)>();
        foreach (var old in Document.Objects.ToList())
        {
            if (!Instances.ComponentServer.Upgraders.TryGetValue(old.ComponentGuid, out var upgrader)) continue;
            var id = _ids.First(pair => pair.Value == old.InstanceGuid).Key;
            var successor = upgrader.Upgrade(old, Document);
            _ids[id] = successor.InstanceGuid;
            upgraded.Add((id, old.ComponentGuid, successor));
        }
        foreach (var (id, from, successor) in upgraded)
        {
            _out.WriteLine($"  {id}: {from} became {successor.Name}, object {Document.Objects.IndexOf(successor)} of the document");
            foreach (var input in Inputs(successor))
            {
                var values = (input.GetType().GetProperty("PersistentData")?.GetValue(input) as IGH_Structure)?.AllData(true) ?? new IGH_Goo[0];
                _out.WriteLine($"  {id}.{input.Name}:{(values.Any() ? " " : "")}{string.Join(", ", values)}{Wires(" <- ", input.Sources)}");
            }
            foreach (var output in Outputs(successor).Where(o => o.Recipients.Count > 0))
                _out.WriteLine($"  {id}.{output.Name}{Wires(" -> ", output.Recipients)}");
        }
    }

    /// <summary>The other ends of wires, by the script's ids.</summary>
    private string Wires(string arrow, IEnumerable<IGH_Param> ends)
        => string.Concat(ends.Select(p => arrow + _ids.FirstOrDefault(pair => pair.Value == p.Attributes.GetTopLevel.DocObject.InstanceGuid).Key + "." + p.Name));

    private IGH_DocumentObject Find(string id)
        => (_ids.TryGetValue(id, out var guid) ? Document.Objects.FirstOrDefault(o => o.InstanceGuid == guid) : null)
           ?? throw new ArgumentException($"no object \"{id}\" in the document");

    /// <summary>A component's input or output parameters; a parameter placed on its own is both.</summary>
    private static IList<IGH_Param> Inputs(IGH_DocumentObject obj)
        => obj is IGH_Component c ? c.Params.Input : new List<IGH_Param> { (IGH_Param)obj };

    private static IList<IGH_Param> Outputs(IGH_DocumentObject obj)
        => obj is IGH_Component c ? c.Params.Output : new List<IGH_Param> { (IGH_Param)obj };

    /// <summary>
    /// "&lt;id&gt;" or "&lt;id&gt;.&lt;Param Name&gt;" at the start of <paramref name="text"/>: the object, the parameter
    /// (null for a bare id; the longest name that fits, inputs or outputs first) and the text after it.
    /// </summary>
    private (IGH_DocumentObject Obj, IGH_Param Param, string After) Target(string text, bool outputsFirst)
    {
        int dot = text.IndexOf('.'), space = text.IndexOf(' ');
        if (dot < 0 || (space >= 0 && space < dot))
            return space < 0 ? (Find(text), null, string.Empty) : (Find(text.Substring(0, space)), null, text.Substring(space + 1).Trim());
        var obj = Find(text.Substring(0, dot));
        var after = text.Substring(dot + 1);
        var candidates = outputsFirst ? Outputs(obj).Concat(Inputs(obj)) : Inputs(obj).Concat(Outputs(obj));
        var param = candidates.Where(p => after == p.Name || after.StartsWith(p.Name + " ")).OrderByDescending(p => p.Name.Length).FirstOrDefault()
                    ?? throw new ArgumentException($"no parameter in \"{text}\"");
        return (obj, param, after.Substring(param.Name.Length).Trim());
    }

    private static ContextMenuStrip Menu(IGH_DocumentObject obj)
    {
        var menu = new ContextMenuStrip();
        obj.AppendMenuItems(menu);
        return menu;
    }

    /// <summary>Every item of a menu (and each row of a list in it) with its path, its printed line and its click.</summary>
    private static IEnumerable<(string Path, string Line, Action Click)> Entries(ToolStripItemCollection items, string parent, string indent)
    {
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator)
                yield return (null, indent + "---", null);
            else if (item is ToolStripControlHost { Control: ListBox list })
                for (int i = 0; i < list.Items.Count; i++)
                {
                    int row = i;
                    yield return (parent + list.Items[i], indent + list.Items[i] + (list.GetSelected(i) ? " [selected]" : string.Empty), () =>
                    {
                        if (list.SelectionMode == SelectionMode.One) list.SelectedIndex = row;
                        else list.SetSelected(row, !list.GetSelected(row));
                    });
                }
            else
            {
                var menuItem = item as ToolStripMenuItem;
                var marks = (menuItem?.Checked == true ? " [checked]" : string.Empty) + (item.Enabled ? string.Empty : " [disabled]");
                yield return (parent + item.Text, indent + item.Text + marks, item.PerformClick);
                if (menuItem != null)
                    foreach (var entry in Entries(menuItem.DropDownItems, parent + item.Text + "/", indent + "  ")) yield return entry;
            }
        }
    }
}

/// <summary>An object of a plug-in's older version, as an old document holds it: its GUID and its parameters.</summary>
public sealed class OldObject : GH_Component
{
    private readonly Guid _guid;

    /// <summary>Parameters as "Name:type" (bool, int, number, text; pin, pwm, servo).</summary>
    public OldObject(Guid guid, IEnumerable<string> inputs, IEnumerable<string> outputs) : base("Old object", "Old", "", "", "")
    {
        _guid = guid;
        foreach (var (list, layout) in new[] { (Params.Input, inputs), (Params.Output, outputs) })
            foreach (var word in layout)
            {
                var param = Param(word.Substring(word.IndexOf(':') + 1));
                param.Name = param.NickName = word.Substring(0, word.IndexOf(':'));
                param.CreateAttributes();
                list.Add(param);
            }
    }

    public override Guid ComponentGuid => _guid;

    private static IGH_Param Param(string type) => type switch
    {
        "bool" => new Param_Boolean(),
        "int" => new Param_Integer(),
        "number" => new Param_Number(),
        "text" => new Param_String(),
        "pin" or "pwm" or "servo" => new OldPin { PWM = type == "pwm", Servo = type == "servo" },
        _ => throw new ArgumentException("no parameter type " + type),
    };

    protected override void RegisterInputParams(GH_InputParamManager pManager) { }
    protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
    protected override void SolveInstance(IGH_DataAccess DA) { }
}

/// <summary>An old write pin: an integer with the PWM and Servo flags that its upgrader reads.</summary>
public sealed class OldPin : Param_Integer
{
    public bool PWM { get; set; }
    public bool Servo { get; set; }
}
