using System;
using System.Linq;
using Firefly2.GH1.Arduino;
using Firefly2.Serial;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1;

/// <summary>
/// Helpers for the Firefly 1 -> Firefly 2 component upgrades: emit the new
/// component, carry its inputs/outputs over, then swap it into the document.
/// </summary>
internal static class UpgradeHelpers
{
    /// <summary>Every upgrader below reports this date.</summary>
    public static readonly DateTime Version = new(2026, 7, 17, 12, 0, 0);

    /// <summary>Emits a registered component by guid.</summary>
    public static IGH_Component? Emit(Guid upgradeTo)
        => Instances.ComponentServer.EmitObject(upgradeTo) as IGH_Component;

    /// <summary>
    /// Docks the upgraded component at the old one's pivot and document
    /// position, and removes the old one.
    /// </summary>
    public static void Commit(IGH_Component old, IGH_Component upgraded, GH_Document document)
    {
        // Attributes must exist before the pivot can be set. Copying the pivot places the new
        // component where the old one sat.
        upgraded.CreateAttributes();
        upgraded.Attributes.Pivot = old.Attributes.Pivot;
        upgraded.Attributes.ExpireLayout();

        // The index is read before removal so the new object takes the old one's place in the
        // object list. When the old object is not in the list, int.MaxValue is passed instead.
        int index = document.Objects.IndexOf(old);
        document.DestroyAttributeCache();
        document.RemoveObject(old, false);
        document.AddObject(upgraded, false, index < 0 ? int.MaxValue : index);
    }

    /// <summary>
    /// The old and new parameter layouts differ, so input and output wires
    /// are moved per explicit index pair.
    /// </summary>
    public static void MoveInputWires(IGH_Component old, int oldIndex, IGH_Component upgraded, int newIndex)
    {
        // Out-of-range indices are a silent no-op, so upgraders can list index pairs without
        // checking either layout.
        if (oldIndex >= old.Params.Input.Count || newIndex >= upgraded.Params.Input.Count) return;
        IGH_Param source = old.Params.Input[oldIndex];
        // An unwired input has nothing to migrate.
        if (source.SourceCount == 0) return;
        GH_UpgradeUtil.MigrateSources(source, upgraded.Params.Input[newIndex]);
    }

    public static void MoveOutputWires(IGH_Component old, int oldIndex, IGH_Component upgraded, int newIndex)
    {
        if (oldIndex >= old.Params.Output.Count || newIndex >= upgraded.Params.Output.Count) return;
        GH_UpgradeUtil.MigrateRecipients(old.Params.Output[oldIndex], upgraded.Params.Output[newIndex]);
    }

    /// <summary>
    /// Copies the persistent (canvas-set) values of one parameter onto
    /// another of the same goo type.
    /// </summary>
    public static void CopyPersistent<T>(IGH_Param oldParam, IGH_Param newParam) where T : class, IGH_Goo
    {
        if (oldParam is not GH_PersistentParam<T> persistent) return;
        if (newParam is not GH_PersistentParam<T> upgraded) return;
        // Persistent data is cleared only after this check, so an empty old value leaves the new
        // parameter's default in place.
        if (persistent.PersistentData.DataCount == 0) return;

        upgraded.PersistentData.Clear();
        foreach (GH_Path path in persistent.PersistentData.Paths)
            foreach (object item in persistent.PersistentData.get_Branch(path))
                if (item is T goo) upgraded.PersistentData.Append((T)goo.Duplicate(), path);
    }

    /// <summary>
    /// Converts a V1 int port value to the equivalent COMx string for the V2
    /// SerialPortName input. No-op when the port is wired or unset.
    /// </summary>
    public static void ConvertPort(IGH_Component old, int oldIndex, IGH_Component upgraded, int newIndex)
    {
        if (oldIndex >= old.Params.Input.Count || newIndex >= upgraded.Params.Input.Count) return;
        IGH_Param oldParam = old.Params.Input[oldIndex];
        IGH_Param newParam = upgraded.Params.Input[newIndex];
        // Only a typed-in value is converted. A wired port must be handled by wire migration
        // instead.
        if (oldParam.SourceCount > 0) return;

        if (oldParam is not GH_PersistentParam<GH_Integer> intParam) return;
        if (newParam is not GH_PersistentParam<GH_String> stringParam) return;

        // Only the first integer across all branches is used. For example, 3 becomes "COM3".
        var value = intParam.PersistentData.AllData(true).OfType<GH_Integer>().FirstOrDefault();
        if (value is null) return;

        // Clearing replaces any default port name on the new input.
        stringParam.PersistentData.Clear();
        stringParam.PersistentData.Append(new GH_String("COM" + value.Value.ToString()));
    }

    /// <summary>
    /// Reads the V1 parameter's Servo and PWM flags reflectively, avoiding a
    /// compile dependency on the V1 assembly.
    /// </summary>
    public static WritePinMode ReadV1PinMode(IGH_Param oldParam)
    {
        // A missing property yields null and is treated as false. Servo is checked first, so it
        // wins when both flags are set. Any reflection failure falls back to Digital.
        try
        {
            Type type = oldParam.GetType();
            object? servo = type.GetProperty("Servo")?.GetValue(oldParam);
            if (servo is bool s && s) return WritePinMode.Servo;
            object? pwm = type.GetProperty("PWM")?.GetValue(oldParam);
            if (pwm is bool p && p) return WritePinMode.Pwm;
        }
        catch { }
        return WritePinMode.Digital;
    }

    /// <summary>V2 write ports are named "Pin N"; locate one by number, -1 if absent.</summary>
    public static int FindWritePin(IGH_Component component, int pin)
    {
        // Returns the first input with that pin number.
        for (int i = 0; i < component.Params.Input.Count; i++)
            if (component.Params.Input[i] is Param_WritePin writePin && writePin.Pin == pin) return i;
        return -1;
    }
}

/// <summary>
/// Firefly 1 Read -> Firefly 2 Read: the first input, the port (int becomes
/// the SerialPortName string) and the first nine outputs carry over.
/// </summary>
public class Upgrade_UnoRead : IGH_UpgradeObject
{
    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("229ebcaf-f120-4b07-806f-7dc0086dcba0");
    public Guid UpgradeTo => new("C452608E-3471-4F8E-8BA7-A02137974658");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        // Anything that is not a component, or a failed emit, returns the target unchanged. The
        // document is then left as it was.
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        // Wires and values are copied before Commit, because Commit removes the old component from
        // the document.
        UpgradeHelpers.MoveInputWires(old, 0, upgraded, 0);
        UpgradeHelpers.CopyPersistent<GH_Boolean>(old.Params.Input[0], upgraded.Params.Input[0]);
        UpgradeHelpers.ConvertPort(old, 1, upgraded, 1);

        // Outputs 0 through 8 map one to one. Indices beyond either component's output count are
        // skipped by the bounds check.
        for (int i = 0; i <= 8; i++) UpgradeHelpers.MoveOutputWires(old, i, upgraded, i);

        UpgradeHelpers.Commit(old, upgraded, document);
        return upgraded;
    }
}

/// <summary>
/// Firefly 1 Write -> Firefly 2 Write: the nine V1 pin inputs (pins
/// 13/12/11/10/9/8/6/5/3) move to the matching "Pin N" inputs, each keeping
/// its V1 pin mode (PWM falls back to Digital where the pin has no PWM).
/// </summary>
public class Upgrade_UnoWrite : IGH_UpgradeObject
{
    /// <summary>
    /// V1 input i (1-based) maps to V1PinByIndex[i - 1]. Input 1 is pin 13 and input 9 is pin 3.
    /// </summary>
    private static readonly int[] V1PinByIndex = { 13, 12, 11, 10, 9, 8, 6, 5, 3 };

    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("e628b429-6593-4300-a376-c51ea3a4f75c");
    public Guid UpgradeTo => new("3FE21E77-4E0C-49AD-B1F5-B27C77E09A2D");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        UpgradeHelpers.MoveInputWires(old, 0, upgraded, 0);
        if (old.Params.Input.Count > 0)
            UpgradeHelpers.CopyPersistent<GH_Boolean>(old.Params.Input[0], upgraded.Params.Input[0]);
        // In the V1 layout the port follows the nine pin inputs at index 10.
        UpgradeHelpers.ConvertPort(old, 10, upgraded, 1);

        // Pin modes are applied once the upgraded component is committed.
        var pinModeSchedule = new System.Collections.Generic.List<(Param_WritePin Pin, WritePinMode Mode)>();
        // The loop is bounded by both the nine V1 pins and the old input count, so a shorter V1
        // layout stops early.
        for (int i = 1; i <= 9 && i < old.Params.Input.Count; i++)
        {
            int pin = V1PinByIndex[i - 1];
            int newIndex = UpgradeHelpers.FindWritePin(upgraded, pin);
            // A pin that the V2 component lacks is skipped, dropping that input's wires and value.
            if (newIndex < 0) continue;

            UpgradeHelpers.MoveInputWires(old, i, upgraded, newIndex);
            UpgradeHelpers.CopyPersistent<GH_Integer>(old.Params.Input[i], upgraded.Params.Input[newIndex]);

            if (upgraded.Params.Input[newIndex] is Param_WritePin writePin)
            {
                WritePinMode mode = UpgradeHelpers.ReadV1PinMode(old.Params.Input[i]);
                // A pin without PWM support gets Digital, never an unsupported mode.
                if (mode == WritePinMode.Pwm && !writePin.AllowPwm) mode = WritePinMode.Digital;
                pinModeSchedule.Add((writePin, mode));
            }
        }

        UpgradeHelpers.MoveOutputWires(old, 0, upgraded, 0);
        UpgradeHelpers.Commit(old, upgraded, document);
        foreach ((Param_WritePin pin, WritePinMode mode) in pinModeSchedule) pin.Mode = mode;
        return upgraded;
    }
}

/// <summary>
/// Only output 0 is carried over. No inputs are migrated.
/// </summary>
public class Upgrade_PortsAvailable : IGH_UpgradeObject
{
    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("6f930735-8f7b-4c74-aa5e-5fbd1cc76fca");
    public Guid UpgradeTo => new("A776A984-A674-44A8-920E-835E8737AB04");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        UpgradeHelpers.MoveOutputWires(old, 0, upgraded, 0);
        UpgradeHelpers.Commit(old, upgraded, document);
        return upgraded;
    }
}

/// <summary>Firefly 1 Serial Read -> Firefly 2: port label and int -> string.</summary>
public class Upgrade_SerialRead : IGH_UpgradeObject
{
    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("f41b3cc3-41ce-4af7-be33-4e5a1f4144ab");
    public Guid UpgradeTo => new("157BD4A8-063A-42DF-80F0-09241EE231A9");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        UpgradeHelpers.MoveInputWires(old, 0, upgraded, 0);
        UpgradeHelpers.CopyPersistent<GH_Boolean>(old.Params.Input[0], upgraded.Params.Input[0]);
        UpgradeHelpers.ConvertPort(old, 1, upgraded, 1);
        UpgradeHelpers.MoveOutputWires(old, 0, upgraded, 0);
        UpgradeHelpers.Commit(old, upgraded, document);
        return upgraded;
    }
}

/// <summary>
/// Firefly 1 Serial Write -> Firefly 2: the Text input moves to index 3 and
/// the port int becomes a string.
/// </summary>
public class Upgrade_SerialWrite : IGH_UpgradeObject
{
    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("3903caae-09a8-401d-8758-3b0f8774df52");
    public Guid UpgradeTo => new("1FB95C03-5EF1-4800-B2C8-ED29084871B0");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        UpgradeHelpers.MoveInputWires(old, 0, upgraded, 0);
        UpgradeHelpers.CopyPersistent<GH_Boolean>(old.Params.Input[0], upgraded.Params.Input[0]);
        // V1 index 1 maps to V2 index 3, and V2 index 2 keeps its default. The port is at V1 index
        // 2.
        UpgradeHelpers.MoveInputWires(old, 1, upgraded, 3);
        UpgradeHelpers.CopyPersistent<GH_String>(old.Params.Input[1], upgraded.Params.Input[3]);
        UpgradeHelpers.ConvertPort(old, 2, upgraded, 1);
        UpgradeHelpers.MoveOutputWires(old, 0, upgraded, 0);
        UpgradeHelpers.Commit(old, upgraded, document);
        return upgraded;
    }
}

/// <summary>
/// UpgradeTo must equal Component_ExponentialMovingAverage.ComponentGuid. Input 0 moves wires only;
/// input 1 also keeps its typed-in factor.
/// </summary>
public class Upgrade_ExponentialMovingAverage : IGH_UpgradeObject
{
    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("86d81693-c74c-4575-afd9-0f6fca2a81c2");
    public Guid UpgradeTo => new("A0F8C576-F4DB-40CB-B2FC-B1ABE2343E65");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        UpgradeHelpers.MoveInputWires(old, 0, upgraded, 0);
        UpgradeHelpers.MoveInputWires(old, 1, upgraded, 1);
        UpgradeHelpers.CopyPersistent<GH_Number>(old.Params.Input[1], upgraded.Params.Input[1]);
        UpgradeHelpers.MoveOutputWires(old, 0, upgraded, 0);
        UpgradeHelpers.Commit(old, upgraded, document);
        return upgraded;
    }
}

/// <summary>
/// Input 1 carries its typed-in value as an integer. Input 0 moves wires only.
/// </summary>
public class Upgrade_SimpleMovingAverage : IGH_UpgradeObject
{
    public DateTime Version => UpgradeHelpers.Version;
    public Guid UpgradeFrom => new("ca2e448d-5a00-4142-a1ca-31a803520f51");
    public Guid UpgradeTo => new("D8E712AB-4197-4847-9B09-29866A3E16A7");

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        if (target is not IGH_Component old) return target;
        if (UpgradeHelpers.Emit(UpgradeTo) is not IGH_Component upgraded) return target;

        UpgradeHelpers.MoveInputWires(old, 0, upgraded, 0);
        UpgradeHelpers.MoveInputWires(old, 1, upgraded, 1);
        UpgradeHelpers.CopyPersistent<GH_Integer>(old.Params.Input[1], upgraded.Params.Input[1]);
        UpgradeHelpers.MoveOutputWires(old, 0, upgraded, 0);
        UpgradeHelpers.Commit(old, upgraded, document);
        return upgraded;
    }
}
