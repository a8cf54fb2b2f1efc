// The host's part of Grasshopper 2, over its stand-in (stubs/Grasshopper2): loads the Firefly 2 plug-in (Firefly2.GH2.dll,
// beside this program) as Grasshopper does, then runs a script of document actions from a file or standard input.
// Run it under `xvfb-run -a`: input panels and value controls are Eto controls on the Gtk platform.
using System.Globalization;
using System.Reflection;
using Eto.Forms;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Framework;
using Grasshopper2.Parameters;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using GrasshopperIO;

namespace GH2Host;

/// <summary>
/// Script words: <c>add id Display Name</c>, <c>set id.Param v1,v2</c>, <c>wire id.Output id.Input</c>, <c>solve ms</c>,
/// <c>print id</c>, <c>menu id[.Param]</c>, <c>click id[.Param] "item"</c>, <c>save file</c>, <c>open file</c>;
/// <c>#</c> starts a comment.
/// </summary>
public static class Program
{
    private static readonly ComponentServer Server = new();
    private static readonly Dictionary<string, Component> Objects = new();
    private static readonly Lazy<Application> Platform = new(() => new Application(Eto.Platforms.Gtk));
    private static Document _document = new();
    // What the last solutions computed: a component's outputs are new lists each time it is computed.
    private static readonly Dictionary<Component, object> LastOutputs = new();
    private static readonly Dictionary<string, int> Computed = new();
    private static int _solutions;

    public static int Main(string[] args)
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Firefly2.GH2.dll"));
        Server.Load(assembly);
        foreach (var plugin in Server.Plugins)
            Console.WriteLine($"plug-in {plugin.GetType().FullName} from {assembly.GetName().Name} {assembly.GetName().Version}, icon: {(plugin.Icon is null ? "none" : "present")}");
        foreach (var nomen in Server.Components)
            Console.WriteLine($"  {IoIdAttribute.Of(Server.CreateComponent(nomen.Name).GetType())}  {nomen.Chapter}/{nomen.Section}  {nomen.Name}");
        Attach(_document);

        var reader = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        int failures = 0;
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            line = line.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception e)
            {
                failures++;
                Console.WriteLine($"  error: {e.GetType().Name}: {e.Message}");
            }
        }
        foreach (var obj in _document.Objects) _document.Remove(obj);
        return failures == 0 ? 0 : 1;
    }

    private static void Run(string line)
    {
        var words = line.Split(' ', 2);
        string tail = words.Length > 1 ? words[1].Trim() : string.Empty;
        switch (words[0])
        {
            case "add":
                var idAndName = tail.Split(' ', 2);
                var component = Server.CreateComponent(idAndName.Length > 1 ? idAndName[1].Trim() : string.Empty);
                Objects[idAndName[0]] = component;
                _document.Add(component);
                break;
            case "set":
                var (input, values) = Take(tail, output: false);
                SetValues(input, values.Length == 0 ? Array.Empty<string>() : values.Split(',').Select(v => v.Trim()).ToArray());
                input.Expire();
                break;
            case "wire":
                var (source, target) = Take(tail, output: true);
                _document.Connect(source, Take(target, output: false).Parameter);
                break;
            case "solve":
                Solve(int.Parse(tail, CultureInfo.InvariantCulture));
                break;
            case "print":
                Print(Find(tail));
                break;
            case "menu":
                foreach (var category in Panel(tail).Categories)
                {
                    Console.WriteLine($"  {category.Name}:");
                    foreach (var item in category.Items) Describe(item, "    ");
                }
                break;
            case "click":
                int quote = tail.IndexOf('"');
                if (quote < 0) throw new FormatException("click needs the item's text in quotes.");
                Click(Panel(tail[..quote].Trim()), tail[quote..].Trim('"'));
                break;
            case "save":
                var archive = new Archive();
                _document.Write(archive);
                File.WriteAllText(tail, archive.ToText());
                Console.WriteLine($"  saved {_document.Objects.Count} objects");
                break;
            case "open":
                Open(Document.Read(Archive.FromText(File.ReadAllText(tail)), Server));
                break;
            default:
                throw new FormatException($"Unknown word '{words[0]}'.");
        }
    }

    /// <summary>Counts the solutions of the document, and which components each one computed.</summary>
    private static void Attach(Document document) => document.Solution.SolutionStopped += (_, _) =>
    {
        _solutions++;
        foreach (var (id, component) in Objects)
        {
            if (component.Parameters.OutputCount == 0) continue;
            var outputs = component.Parameters.Output(0).VolatileData;
            if (LastOutputs.TryGetValue(component, out var last) && ReferenceEquals(last, outputs)) continue;
            LastOutputs[component] = outputs;
            Computed[id] = Computed.GetValueOrDefault(id) + 1;
        }
    };

    /// <summary>Starts a solution, then serves every solution started (by the components' timers too) for ms.</summary>
    private static void Solve(int ms)
    {
        _solutions = 0;
        Computed.Clear();
        _document.Solution.Start();
        _document.Solution.Serve(TimeSpan.FromMilliseconds(ms));
        Console.WriteLine($"  {_solutions} solution(s); computed: " +
            (Computed.Count == 0 ? "none" : string.Join(", ", Computed.Select(c => $"{c.Key} x{c.Value}"))));
    }

    /// <summary>Closes the current document, so its objects stop their timers, and names the opened one's objects.</summary>
    private static void Open(Document opened)
    {
        foreach (var obj in _document.Objects) _document.Remove(obj);
        var ids = Objects.ToDictionary(o => o.Value.InstanceId, o => o.Key);
        Objects.Clear();
        LastOutputs.Clear();
        var components = opened.Objects.OfType<Component>().ToArray();
        for (int i = 0; i < components.Length; i++)
        {
            string id = ids.GetValueOrDefault(components[i].InstanceId) ?? "o" + i;
            Objects[id] = components[i];
            Console.WriteLine($"  {id}: {components[i].Nomen.Name} ({components[i].GetType().Name})");
        }
        _document = opened;
        Attach(opened);
    }

    private static Component Find(string id) =>
        Objects.TryGetValue(id, out var component) ? component : throw new KeyNotFoundException($"No object '{id}'.");

    /// <summary>
    /// The input or output that <paramref name="text"/> starts with (<c>id.Name</c>, by its name, which may hold spaces,
    /// or its short name), and the text after it.
    /// </summary>
    private static (AbstractParameter Parameter, string After) Take(string text, bool output)
    {
        int dot = text.IndexOf('.');
        if (dot < 0) throw new FormatException($"'{text}' names no parameter (id.Name).");
        var parameters = Find(text[..dot]).Parameters;
        string after = text[(dot + 1)..];
        var found = (output
                ? Enumerable.Range(0, parameters.OutputCount).Select(parameters.Output)
                : Enumerable.Range(0, parameters.InputCount).Select(parameters.Input))
            .SelectMany(p => new[] { (Parameter: p, Name: p.Nomen.Name), (Parameter: p, Name: p.UserName) })
            .Where(p => after.StartsWith(p.Name, StringComparison.Ordinal) && (after.Length == p.Name.Length || after[p.Name.Length] == ' '))
            .OrderByDescending(p => p.Name.Length).FirstOrDefault();
        return found.Parameter is null
            ? throw new KeyNotFoundException($"{text[..dot]} has no {(output ? "output" : "input")} at '{after}'.")
            : (found.Parameter, after[found.Name.Length..].Trim());
    }

    /// <summary>Sets the persistent values, each text read as the parameter's own type.</summary>
    private static void SetValues(AbstractParameter parameter, string[] values)
    {
        var type = parameter.GetType();
        while (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Parameter<>)) type = type.BaseType!;
        var item = type.GetGenericArguments()[0];
        var array = Array.CreateInstance(item, values.Length);
        for (int i = 0; i < values.Length; i++) array.SetValue(Convert.ChangeType(values[i], item, CultureInfo.InvariantCulture), i);
        type.GetMethod("Set", new[] { typeof(IEnumerable<>).MakeGenericType(item) })!.Invoke(parameter, new object[] { array });
    }

    private static void Print(Component component)
    {
        for (int i = 0; i < component.Parameters.OutputCount; i++)
        {
            var output = component.Parameters.Output(i);
            var twigs = output.VolatileData.Select(t => "[" + string.Join(", ", Enumerable.Range(0, t.ItemCount).Select(k => Text(t.ItemAt(k)))) + "]");
            Console.WriteLine($"  {output.Nomen.Name}: {string.Join(" ", twigs)}");
        }
        foreach (var message in component.Messages)
            Console.WriteLine($"  {message.Level}: {message.Title} {message.Details}");
    }

    private static string Text(object? item) => item switch
    {
        null => "null",
        double d => d.ToString("0.####", CultureInfo.InvariantCulture),
        // Line endings shown as typed, so a message keeps to its line.
        string s => s.Replace("\r", "\\r").Replace("\n", "\\n"),
        _ => Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>The input panel of a component, or of one of its inputs.</summary>
    private static InputPanel Panel(string spec)
    {
        _ = Platform.Value;
        var panel = new InputPanel();
        if (spec.Contains('.')) Take(spec, output: false).Parameter.AppendToInputPanel(panel);
        else Find(spec).AppendToInputPanel(panel);
        return panel;
    }

    /// <summary>Prints a toolbar's toggles, or a value control's texts, check boxes and items, one a line.</summary>
    private static void Describe(object item, string indent)
    {
        switch (item)
        {
            case Bar bar:
                foreach (var toggle in bar.Elements.OfType<RadioToggle>())
                    Console.WriteLine($"{indent}({(toggle.IsActive ? "x" : " ")}) {toggle.Caption}");
                break;
            case CheckBox box:
                Console.WriteLine($"{indent}[{(box.Checked == true ? "x" : " ")}] {box.Text}{(box.Enabled ? "" : " (disabled)")}");
                break;
            case DropDown list:
                foreach (var entry in list.Items) Console.WriteLine($"{indent}- {entry.Text}");
                break;
            case TextControl text when text.Text.Length > 0:
                Console.WriteLine($"{indent}{(item is Label ? "" : "value: ")}{text.Text}");
                break;
            case Container container:
                foreach (var control in container.Controls) Describe(control, indent);
                break;
        }
    }

    /// <summary>Clicks a toggle, ticks or unticks a check box, or picks an item of a list, by its text.</summary>
    private static void Click(InputPanel panel, string text)
    {
        var items = panel.Categories.SelectMany(c => c.Items).SelectMany(Flatten).ToArray();
        if (items.OfType<Bar>().SelectMany(b => b.Elements).OfType<RadioToggle>()
                .FirstOrDefault(t => t.Nomen.Name == text || t.Caption == text) is { } toggle) toggle.Click();
        else if (items.OfType<CheckBox>().FirstOrDefault(b => b.Text == text) is { } box) box.Checked = box.Checked != true;
        else if (items.OfType<DropDown>().FirstOrDefault(l => l.Items.Any(i => i.Text == text)) is { } list)
            list.SelectedIndex = list.Items.IndexOf(list.Items.First(i => i.Text == text));
        else throw new KeyNotFoundException($"No item '{text}'.");
    }

    private static IEnumerable<object> Flatten(object item) =>
        item is Container container ? container.Controls.SelectMany(Flatten).Prepend(item) : new[] { item };
}
