using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;

namespace IOComponents
{
    /// <summary>
    /// Base class for a component that declares its parameters as <see cref="ParamDefinition"/> arrays and reads and
    /// writes its data by parameter name.
    /// </summary>
    public abstract class ZuiComponent : GH_Component
    {
        #region nested types

        /// <summary>How prominent a parameter is. Every definition is registered, whatever its relevance.</summary>
        public enum ParamRelevance
        {
            Primary,
            Secondary,
            Tertiary,
            Occasional
        }

        /// <summary>
        /// One parameter of a component. The parameter is a prototype shared by every instance of the component class;
        /// each instance registers a copy of it.
        /// </summary>
        public class ParamDefinition
        {
            public ParamDefinition(IGH_Param param) : this(param, ParamRelevance.Primary) { }

            public ParamDefinition(IGH_Param param, ParamRelevance relevance)
            {
                Param = param;
                Relevance = relevance;
            }

            public IGH_Param Param { get; }
            public ParamRelevance Relevance { get; }

            public static ParamDefinition Create<TParam>(string name, string nickname, string description,
                GH_ParamAccess access = GH_ParamAccess.item, bool optional = false, ParamRelevance relevance = ParamRelevance.Primary)
                where TParam : IGH_Param, new()
            {
                var param = new TParam { Name = name, NickName = nickname, Description = description, Access = access, Optional = optional };
                return new ParamDefinition(param, relevance);
            }

            /// <summary>As the other overload, with <paramref name="defaultValue"/> as the parameter's persistent data.</summary>
            public static ParamDefinition Create<TParam>(string name, string nickname, string description, object defaultValue,
                GH_ParamAccess access = GH_ParamAccess.item, bool optional = false, ParamRelevance relevance = ParamRelevance.Primary)
                where TParam : IGH_Param, new()
            {
                var definition = Create<TParam>(name, nickname, description, access, optional, relevance);
                SetDefaultValue(definition.Param, defaultValue);
                return definition;
            }

            /// <summary>
            /// Calls <see cref="GH_PersistentParamExtension.SetDefaultValue{T}(GH_PersistentParam{T}, object)"/> with the
            /// goo type of the persistent parameter that <paramref name="param"/> derives from.
            /// </summary>
            private static void SetDefaultValue(IGH_Param param, object value)
            {
                var type = param.GetType();
                while (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(GH_PersistentParam<>))
                    type = type.BaseType;
                typeof(GH_PersistentParamExtension).GetMethods()
                    .First(m => m.Name == nameof(GH_PersistentParamExtension.SetDefaultValue) && m.GetParameters()[1].ParameterType == typeof(object))
                    .MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(null, new[] { param, value });
            }
        }

        /// <summary>
        /// Attributes with the progress meter of a parallel solve, advanced from any thread. Nothing here draws it, so it
        /// only tracks whether the meter runs.
        /// </summary>
        public class ZuiAttributes : GH_ComponentAttributes
        {
            private volatile bool _running;

            public ZuiAttributes(ZuiComponent owner) : base(owner) { }

            public void StartProgressMeter(int total, string message) => _running = true;

            /// <summary>False once the meter has been stopped, so the caller stops too.</summary>
            public bool UpdateProgressMeter(int step, bool redraw) => _running;

            public void StopProgressMeter() => _running = false;
        }

        #endregion

        #region lifecycle

        protected ZuiComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            VariableParameterMaintenance();
        }

        /// <summary>
        /// For subclasses that set Name, NickName and Description themselves; <see cref="ZuiComponentParallel{I}"/>
        /// declares no constructor and comes here.
        /// </summary>
        protected ZuiComponent() : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty) { }

        protected abstract ParamDefinition[] Inputs { get; }
        protected abstract ParamDefinition[] Outputs { get; }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            foreach (var definition in Inputs) pManager.AddParameter(Copy(definition.Param));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            foreach (var definition in Outputs) pManager.AddParameter(Copy(definition.Param));
        }

        /// <summary>
        /// A fresh parameter of the prototype's type that has read what the prototype wrote, so it keeps every setting
        /// the parameter itself saves (names, access, optional, persistent data and its own properties).
        /// </summary>
        private static IGH_Param Copy(IGH_Param prototype)
        {
            var archive = new GH_Chunk();
            prototype.Write(archive);
            var copy = (IGH_Param)Activator.CreateInstance(prototype.GetType());
            copy.Read(archive);
            if (CentralSettings.CanvasFullNames) copy.NickName = copy.Name;
            return copy;
        }

        /// <summary>Runs once the parameters exist; subclasses adjust them here (e.g. named values).</summary>
        public virtual void VariableParameterMaintenance() { }

        public override void CreateAttributes() => Attributes = new ZuiAttributes(this);

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            CentralSettings.CanvasFullNamesChanged -= OnCanvasFullNamesChanged;
            CentralSettings.CanvasFullNamesChanged += OnCanvasFullNamesChanged;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            CentralSettings.CanvasFullNamesChanged -= OnCanvasFullNamesChanged;
            base.RemovedFromDocument(document);
        }

        private void OnCanvasFullNamesChanged(object sender, EventArgs e) => CanvasFullNamesChanged();

        /// <summary>
        /// Gives every parameter that still carries a definition's name that definition's full name or nickname, as
        /// <see cref="CentralSettings.CanvasFullNames"/> says.
        /// </summary>
        protected virtual void CanvasFullNamesChanged()
        {
            Rename(Params.Input, Inputs);
            Rename(Params.Output, Outputs);
        }

        private static void Rename(List<IGH_Param> registered, ParamDefinition[] definitions)
        {
            foreach (var param in registered)
            {
                var definition = Array.Find(definitions, d => d.Param.Name == param.Name);
                if (definition != null)
                    param.NickName = CentralSettings.CanvasFullNames ? definition.Param.Name : definition.Param.NickName;
            }
        }

        #endregion

        #region data by name

        /// <summary>The value of the named input in this iteration; false when there is no such input or it has no data.</summary>
        protected bool TryGetData<T>(IGH_DataAccess DA, string name, out T value) where T : class
        {
            value = null;
            int index = Params.IndexOfInputParam(name);
            return index >= 0 && DA.GetData(index, ref value);
        }

        /// <inheritdoc cref="TryGetData{T}(IGH_DataAccess, string, out T)"/>
        protected bool TryGetData<T>(IGH_DataAccess DA, string name, out T? value) where T : struct
        {
            value = null;
            T data = default;
            int index = Params.IndexOfInputParam(name);
            if (index < 0 || !DA.GetData(index, ref data))
                return false;
            value = data;
            return true;
        }

        /// <summary>Sets the named output to the delegate's value; skipped (false) when there is no such output.</summary>
        protected bool TrySetData<T>(IGH_DataAccess DA, string name, Func<T> value)
        {
            int index = Params.IndexOfOutputParam(name);
            return index >= 0 && DA.SetData(index, value());
        }

        /// <inheritdoc cref="TrySetData{T}(IGH_DataAccess, string, Func{T})"/>
        protected bool TrySetDataList<T>(IGH_DataAccess DA, string name, Func<IEnumerable<T>> values)
        {
            int index = Params.IndexOfOutputParam(name);
            return index >= 0 && DA.SetDataList(index, values());
        }

        #endregion
    }
}
