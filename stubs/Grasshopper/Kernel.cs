// Stands in for Grasshopper 1 (Grasshopper.Kernel): the enums, interfaces and plug-in classes the project calls,
// written from its call sites.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel;

public enum GH_Exposure { primary, secondary, tertiary, hidden }
public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
public enum GH_ParamAccess { item, list }
public enum GH_GetterResult { success, cancel }
public enum GH_ObjectEventType { PersistentData, Custom }
public enum GH_DocumentContext { Loaded, Unloaded, Close, Lock, Unlock }
public enum GH_LoadingInstruction { Proceed, Abort }

public class GH_InstanceDescription
{
    public GH_InstanceDescription(string name, string nickname, string description, string category, string subcategory)
    {
        Name = name;
        NickName = nickname;
        Description = description;
        Category = category;
        SubCategory = subcategory;
    }

    public string Name { get; }
    public string NickName { get; }
    public string Description { get; }
    public string Category { get; }
    public string SubCategory { get; }
}

public interface IGH_DocumentObject : GH_ISerializable
{
    string Name { get; set; }
    string NickName { get; set; }
    string Description { get; set; }
    string Category { get; }
    string SubCategory { get; }
    Guid InstanceGuid { get; }
    Guid ComponentGuid { get; }
    GH_Exposure Exposure { get; }
    IGH_Attributes Attributes { get; set; }
    void CreateAttributes();
    GH_Document OnPingDocument();
    void ExpireSolution(bool recompute);
    /// <summary>Fills a context menu with this object's items.</summary>
    bool AppendMenuItems(ToolStripDropDown menu);
    void AddedToDocument(GH_Document document);
    void RemovedFromDocument(GH_Document document);
    void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
}

public interface IGH_ActiveObject : IGH_DocumentObject
{
    bool Locked { get; set; }
    void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
    IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
}

public interface IGH_Param : IGH_ActiveObject
{
    GH_ParamAccess Access { get; set; }
    bool Optional { get; set; }
    IList<IGH_Param> Sources { get; }
    IList<IGH_Param> Recipients { get; }
    int SourceCount { get; }
    IGH_Structure VolatileData { get; }
    /// <summary>Wires <paramref name="source"/> into this parameter.</summary>
    void AddSource(IGH_Param source);
    void RemoveSource(IGH_Param source);
    /// <summary>Fills the volatile data from the sources, or from the persistent data when there are none.</summary>
    void CollectData();
    void ClearData();
    /// <summary>Appends one item, cast to this parameter's type, to a branch of the volatile data.</summary>
    void AddVolatileData(GH_Path path, object data);
}

public interface IGH_Component : IGH_ActiveObject
{
    GH_ComponentParamServer Params { get; }
    string Message { get; set; }
}

public interface IGH_Attributes
{
    PointF Pivot { get; set; }
    IGH_Attributes Parent { get; set; }
    IGH_Attributes GetTopLevel { get; }
    IGH_DocumentObject DocObject { get; }
    void ExpireLayout();
}

public interface IGH_DataAccess
{
    int Iteration { get; }
    bool GetData<T>(int index, ref T destination);
    bool GetDataList<T>(int index, List<T> list);
    bool GetDataList<T>(string name, List<T> list);
    bool SetData(int index, object data);
    bool SetData(string name, object data);
    bool SetDataList(int index, System.Collections.IEnumerable data);
    bool SetDataList(string name, System.Collections.IEnumerable data);
}

/// <summary>A component that may gather its iterations first (<see cref="InPreSolve"/>) and compute them in parallel.</summary>
public interface IGH_TaskCapableComponent
{
    bool UseTasks { get; set; }
    bool InPreSolve { get; set; }
    void RequestTaskCancellation();
}

/// <summary>Replaces an object of an older plug-in with its successor.</summary>
public interface IGH_UpgradeObject
{
    DateTime Version { get; }
    Guid UpgradeFrom { get; }
    Guid UpgradeTo { get; }
    IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document);
}

/// <summary>Describes a plug-in assembly; the component server records one per loaded assembly.</summary>
public abstract class GH_AssemblyInfo
{
    public virtual string Name => null;
    public virtual string Description => null;
    public virtual string AuthorName => null;
    public virtual string AuthorContact => null;
    public virtual Bitmap Icon => null;
    public virtual Guid Id => Guid.Empty;
}

/// <summary>Runs when its assembly is loaded, before any of its objects is created.</summary>
public abstract class GH_AssemblyPriority
{
    public abstract GH_LoadingInstruction PriorityLoad();
}

public static class GH_UpgradeUtil
{
    /// <summary>Moves every wire into <paramref name="from"/> over to <paramref name="to"/>.</summary>
    public static void MigrateSources(IGH_Param from, IGH_Param to)
    {
        foreach (var source in new List<IGH_Param>(from.Sources))
        {
            from.RemoveSource(source);
            to.AddSource(source);
        }
    }

    /// <summary>Rewires every recipient of <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static void MigrateRecipients(IGH_Param from, IGH_Param to)
    {
        foreach (var recipient in new List<IGH_Param>(from.Recipients))
        {
            recipient.RemoveSource(from);
            recipient.AddSource(to);
        }
    }
}
