// Stands in for Grasshopper 2 (Grasshopper2.Undo and Grasshopper2.Undo.Actions): written from the plug-in's call sites,
// not from Grasshopper's source.
using System.Reflection;
using Grasshopper2.Doc;

namespace Grasshopper2.Undo
{
    /// <summary>The name of an undo record, e.g. "Update Mode".</summary>
    public sealed class VerbNoun
    {
        public VerbNoun(string verb, string noun)
        {
        }
    }

    /// <summary>What else an undone action sets going, after it restores the old value.</summary>
    public enum Effects
    {
        /// <summary>Nothing: the value alone is restored.</summary>
        Action,
        /// <summary>The object is expired.</summary>
        DocumentObject,
        /// <summary>The object is expired and a solution started, so the restored value is shown.</summary>
        UpdateValue,
        /// <summary>A solution is started.</summary>
        Solution,
        /// <summary>The object is expired and a new solution started.</summary>
        NewSolution
    }

    /// <summary>One change an undo record reverts: made before the change, it holds the old value.</summary>
    public abstract class UndoAction(object owner, Effects effects)
    {
        public object Owner { get; } = owner;

        public Effects Effects { get; } = effects;

        protected abstract void Restore();

        public void Undo()
        {
            Restore();
            var obj = Owner as IDocumentObject;
            if (Effects is Effects.DocumentObject or Effects.UpdateValue or Effects.NewSolution) obj?.Expire();
            if (Effects is Effects.UpdateValue or Effects.Solution or Effects.NewSolution) obj?.Document?.Solution.Start();
        }
    }

    /// <summary>A group of actions undone together, the last first.</summary>
    public sealed class UndoRecord(IReadOnlyList<UndoAction> actions)
    {
        public IReadOnlyList<UndoAction> Actions { get; } = actions;

        public void Undo()
        {
            for (int i = Actions.Count - 1; i >= 0; i--) Actions[i].Undo();
        }
    }
}

namespace Grasshopper2.Undo.Actions
{
    /// <summary>Restores a property of its owner, public or, when <c>publicOnly</c> is false, of any access.</summary>
    public sealed class PropertyAction : UndoAction
    {
        private readonly PropertyInfo _property;
        private readonly object? _old;

        public PropertyAction(object owner, string propertyName, Effects effects, bool publicOnly) : base(owner, effects)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | (publicOnly ? 0 : BindingFlags.NonPublic);
            _property = owner.GetType().GetProperty(propertyName, flags)
                ?? throw new ArgumentException($"{owner.GetType().Name} has no property {propertyName}.", nameof(propertyName));
            _old = _property.GetValue(owner);
        }

        protected override void Restore() => _property.SetValue(Owner, _old);
    }

    /// <summary>Restores one custom value of its owner (removing it when it was not set).</summary>
    public sealed class CustomValueAction : UndoAction
    {
        private readonly string _key;
        private readonly object? _old;

        public CustomValueAction(object owner, string key, Effects effects) : base(owner, effects)
        {
            _key = key;
            Values.TryGet(key, out _old);
        }

        private Grasshopper2.Data.KeyedValues Values =>
            (Owner as IDocumentObject ?? throw new ArgumentException("The owner keeps no custom values.")).CustomValues;

        protected override void Restore() => Values.Set(_key, _old);
    }
}
