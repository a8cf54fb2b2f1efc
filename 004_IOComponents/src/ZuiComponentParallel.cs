/*
 * Runs a component's per-iteration work in parallel. During the pre-solve pass, each iteration's
 * inputs are captured by GetInstance into a shared list. On the first real iteration, every cached
 * instance is computed across threads by ComputeInstance, and each iteration then writes its own
 * cached result through SetInstance. If nothing was cached, each iteration gets, computes and
 * writes inline. A linked cancellation source, created before solving and disposed after, ties the
 * run to the document's abort token, the progress meter and task cancellation requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Grasshopper.Kernel;


namespace IOComponents
{
    public abstract class ZuiComponentParallel<I> : ZuiComponent, IGH_TaskCapableComponent
    {
        /// <summary>
        /// Exists only between BeforeSolveInstance and AfterSolveInstance, so CancelToken and
        /// RequestTaskCancellation rely on being used inside a solve.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource;

        protected abstract I GetInstance(IGH_DataAccess DA);
        protected abstract void ComputeInstance(I instance);
        protected abstract void SetInstance(IGH_DataAccess DA, I instance);


        /// <summary>
        /// Filled in pre-solve order, so index i holds the inputs of iteration i and is read back
        /// by DA.Iteration.
        /// </summary>
        private readonly List<I> Instances = new List<I>();


        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            Instances.Clear();
            // A linked source lets this component cancel its own run without cancelling the
            // document token, while a document abort still cancels it.
            CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(GhCompat.GetAbortToken(OnPingDocument()));
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Store inputs if we're in presolve, return.
            if (((IGH_TaskCapableComponent)this).InPreSolve)
            {
                Instances.Add(GetInstance(DA));
                return;
            }

            I instance = default;
            // An empty cache means no pre-solve pass ran, so this iteration is handled on its own.
            if (Instances.Count == 0)
            {
                // No data caching yet, solve instance immediately.
                instance = GetInstance(DA);
                ComputeInstance(instance);
            }
            else
            {
                // Do multithreaded DA here, we need all instances.
                if (DA.Iteration == 0)
                {
                    (Attributes as ZuiAttributes).StartProgressMeter(Instances.Count, null);
                    // Runs only on iteration 0, so with four cached instances all four are
                    // computed once, and iterations 1 to 3 just read results.
                    Parallel.ForEach(Partitioner.Create(0, Instances.Count), new ParallelOptions() { CancellationToken = CancellationTokenSource.Token },
                        range =>
                        {
                            for (int j = range.Item1; j < range.Item2; ++j)
                            {
                                ComputeInstance(Instances[j]);
                                // A false result (the meter was cancelled) cancels the whole run: no
                                // range starts after it, and the running ones stop at the meter too.
                                if (!(Attributes as ZuiAttributes).UpdateProgressMeter(1, false))
                                {
                                    CancellationTokenSource.Cancel();
                                    break;
                                }
                            }
                        });
                }

                // A cancelled run left instances uncomputed, so no iteration writes its outputs.
                if (CancelToken.IsCancellationRequested)
                    return;

                // Retrieve output from cache.
                instance = Instances[DA.Iteration];
            }

            // Write the instance's outputs to DA
            SetInstance(DA, instance);
        }

        protected override void AfterSolveInstance()
        {
            (Attributes as ZuiAttributes).StopProgressMeter();
            // Disposes the source and clears the field in one step, so the next solve starts with
            // a fresh source.
            using (CancellationTokenSource)
            { CancellationTokenSource = null; }
            // Drops the cached instances so they are not held between solves.
            Instances.Clear();
            base.AfterSolveInstance();
        }




        protected CancellationToken CancelToken => CancellationTokenSource.Token;
        bool IGH_TaskCapableComponent.UseTasks { get; set; }
        bool IGH_TaskCapableComponent.InPreSolve { get; set; }
        void IGH_TaskCapableComponent.RequestTaskCancellation()
            => CancellationTokenSource.Cancel();




        /// <summary>
        /// Restores the task setting from the stored value, keeping the current setting when none
        /// is stored.
        /// </summary>
        protected override void ValuesChanged()
        {
            base.ValuesChanged();
            ((IGH_TaskCapableComponent)this).UseTasks = GetValue("UseTasks", ((IGH_TaskCapableComponent)this).UseTasks);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            var item = ((IGH_TaskCapableComponent)this).UseTasks ?
                Menu_AppendItem(menu, "Parallel computing", Menu_UseTaskClicked, CoreResources.Object_UseTasks_On_20x20, enabled: true, true) :
                Menu_AppendItem(menu, "Parallel computing", Menu_UseTaskClicked, CoreResources.Object_UseTasks_Off_20x20, enabled: true, false);
            item.ToolTipText = "Assign all available processors to this component.";
            // Places the toggle between the Enabled and Preview entries.
            Menu_MoveItem(item, "Enabled", "Preview");
            base.AppendAdditionalComponentMenuItems(menu);
        }

        /// <summary>
        /// Records the undo event before the change, then stores the new value so ValuesChanged
        /// reads it back; the display is expired to redraw the component.
        /// </summary>
        private void Menu_UseTaskClicked(object sender, EventArgs e)
        {
            if (((IGH_TaskCapableComponent)this).UseTasks)
            {
                RecordUndoEvent("Disable Multithreading");
                ((IGH_TaskCapableComponent)this).UseTasks = false;
                SetValue("UseTasks", false);
            }
            else
            {
                RecordUndoEvent("Enable Multithreading");
                ((IGH_TaskCapableComponent)this).UseTasks = true;
                SetValue("UseTasks", true);
            }
            OnDisplayExpired(false);
        }
    }
}
