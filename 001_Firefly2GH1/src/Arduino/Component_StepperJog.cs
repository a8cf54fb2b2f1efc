/*
 * Plays a program of relative stepper moves for each board-and-motor pair. The base class fills a
 * StagedMotion through ReadMotion, then passes it to HandleMotion for each key. HandleMotion
 * starts a new program when the Steps or Repeat lists change. On each later solve it advances one
 * entry, but only once the board reports the motor idle and the entry's pacing has elapsed. A Stop
 * pauses playback without dropping the program. SetExtraOutputs reads the same per-key state to
 * report the entry that is playing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;
using IOComponents;

namespace Firefly2.GH1.Arduino
{
    public class Component_StepperJog : StepperComponentBase
    {
        /// <summary>
        /// Playback state for one key. Index is the entry last sent, EntryStarted is the
        /// millisecond timestamp when it was sent, and Finished marks a non-looping program that
        /// has played to its end.
        /// </summary>
        private sealed class Program
        {
            /// <summary>
            /// Joined text of the targets and rests, used to detect a changed program; Steps
            /// {100,-100} with Repeat {500} gives "100,-100|500".
            /// </summary>
            public string Key = string.Empty;
            public long[] Targets = Array.Empty<long>();
            public int[] Rests = Array.Empty<int>();
            public int Index = -1;
            public long EntryStarted;
            public bool Finished;
        }

        /// <summary>
        /// Keyed by session and motor, so one component keeps a separate program for each motor it
        /// drives.
        /// </summary>
        private readonly Dictionary<(BoardSession Session, string Motor), Program> _programs = new();

        public Component_StepperJog() : base("Stepper Jog", "Jog", "Jog a stepper motor through a sequence of relative moves, advancing on completion.") { }

        public override Guid ComponentGuid => new("e5a19c72-4b08-4f6d-9e31-8a52d0c7b4f6");
        protected override Bitmap Icon => ComponentIcons.Load("Component_StepperJog");
        private protected override bool Absolute => false;

        private static readonly ParamDefinition[] inputs =
        {
            BoardInput(),
            MotorInput(),
            PinsInput(),
            ParamDefinition.Create<Param_Integer>("Steps", "St", "The program: relative moves in steps (negative reverses), played in order — each entry starts when the previous one completes. One value = one jog per fresh value. A fresh list restarts the program.", GH_ParamAccess.list, optional: true),
            SpeedInput(),
            AccelerationInput(),
            ParamDefinition.Create<Param_Integer>("Repeat", "Rp", "Pacing per program entry, in milliseconds (the list pairs with Steps; the last value repeats): the next entry starts on completion, but no earlier than this long after the previous entry STARTED. 0 = advance immediately on completion. Pacing shorter than the motion means back-to-back moves, never a backlog.", GH_ParamAccess.list, optional: true, relevance: ParamRelevance.Secondary),
            ParamDefinition.Create<Param_Boolean>("Loop", "Lp", "True replays the program from the top after its last entry; false plays it once. A looping program is standing state: it resumes after board resets and on file open.", false, GH_ParamAccess.item, optional: true, relevance: ParamRelevance.Secondary),
            ZeroInput(),
            StopInput("True decelerates the motor to a halt and pauses the program (the interrupted entry counts as completed). Releasing it continues with the next entry."),
        };

        private static readonly ParamDefinition[] outputs = StepperOutputs().Concat(new[]
        {
            ParamDefinition.Create<Param_Integer>("Index", "Ix", "The program entry currently playing (0-based); -1 when no program is running."),
        }).ToArray();

        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        public override void VariableParameterMaintenance()
        {
            base.VariableParameterMaintenance();

            // Named-value presets that work in the Grasshopper-native way: right-click the Repeat
            // input for a dropdown with these labels, while the value stays an ordinary number.
            int index = Params.IndexOfInputParam("Repeat");
            if (index >= 0 && Params.Input[index] is Param_Integer param)
            {
                // Cleared first so that each maintenance pass rebuilds the preset list instead of
                // adding to it.
                param.ClearNamedValues();
                param.AddNamedValue("None", 0);
                foreach (int millis in new[] { 500, 1000, 2000, 5000, 10000 })
                    param.AddNamedValue($"{millis} ms", millis);
            }
        }

        private protected override void ReadMotion(IGH_DataAccess DA, StagedMotion staged)
        {
            var steps = new List<int>();
            DA.GetDataList("Steps", steps);
            staged.Targets = steps.Select(s => (long)s).ToArray();

            var rests = new List<int>();
            DA.GetDataList("Repeat", rests);
            // Negative pacing is clamped to 0, so -200 behaves like "advance immediately on
            // completion".
            staged.Rests = rests.Select(r => Math.Max(0, r)).ToArray();

            // A missing Loop value reads as false, which plays the program once.
            staged.Loop = TryGetData<bool>(DA, "Loop", out var loop) && loop == true;
        }

        /// <summary>
        /// The last pacing value repeats for later entries; Rests {500,1000} at index 3 gives
        /// Min(3,1)=1, so 1000 ms. An empty list gives 0.
        /// </summary>
        private static int RestFor(Program program, int index)
        {
            if (program.Rests.Length == 0)
                return 0;

            return program.Rests[Math.Min(index, program.Rests.Length - 1)];
        }

        /// <summary>
        /// Reports -1 both when no program exists for the key and when a one-shot program has
        /// finished.
        /// </summary>
        private int PlayingIndex(BoardSession session, string motor) =>
            _programs.TryGetValue((session, motor), out Program? playing) && !playing.Finished
                ? playing.Index
                : -1;

        private protected override void SetExtraOutputs(IGH_DataAccess DA, BoardSession session, string motor)
        {
            TrySetData(DA, "Index", () => PlayingIndex(session, motor));
        }

        // The program, played relative to the target's position at the time the program starts:
        // the board computes each move from where the motor actually is, so scene motion or steps
        // consumed elsewhere never stall or desynchronize it.
        private protected override void HandleMotion(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged)
        {
            // The stop command is sent only on the solve where Stop first turns true, not on every
            // solve while it is held.
            bool wasStopped = _stopped.TryGetValue(key, out bool stopped) && stopped;
            if (staged.Stop)
            {
                if (!wasStopped)
                {
                    session.StopMotor(InstanceGuid, key.Motor);
                    _stopped[key] = true;
                }
                return; // the program stays put — Stop releases may resume it
            }

            // Clearing the flag here lets the next Stop press send StopMotor again.
            _stopped[key] = false;

            // An empty Steps list discards the program, so the next non-empty list starts again
            // from entry 0.
            if (staged.Targets.Length == 0)
            {
                _programs.Remove(key);
                return;
            }

            string programKey = string.Join(",", staged.Targets) + "|" + string.Join(",", staged.Rests);
            // Converts Stopwatch ticks to milliseconds by dividing by the ticks per millisecond.
            long now = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
            // A new or changed program sends its first entry at once, with no pacing and no idle
            // check.
            if (!_programs.TryGetValue(key, out Program? program) || program.Key != programKey)
            {
                program = new Program { Key = programKey, Targets = staged.Targets, Rests = staged.Rests };
                _programs[key] = program;
                session.MoveMotor(InstanceGuid, key.Motor, program.Targets[0], absolute: false);
                program.Index = 0;
                program.EntryStarted = now;
                return;
            }

            // A finished one-shot program sends nothing more until its lists change; switching
            // Loop on lets it wrap back to entry 0.
            if (program.Finished && !staged.Loop)
                return;

            // Advance on completion; never interrupts a move in flight. Pacing is anchored at
            // the current entry's START, so it measures from the entry's start rather than
            // from an idle solution.
            session.TryGetMotor(key.Motor, out _, out bool moving);
            // The motion in flight is never cut short; the next solve checks again.
            if (moving)
                return;

            // The earliest start for the next entry; with EntryStarted 10000 and a rest of 500,
            // that is 10500.
            long starts = program.EntryStarted + RestFor(program, Math.Max(0, program.Index));
            int next = program.Index + 1;
            // Past the last entry, the program either finishes or wraps to entry 0 when looping.
            if (next >= program.Targets.Length)
            {
                if (!staged.Loop)
                {
                    // Setting Finished here is what makes Index read -1 on the next output, which
                    // is asked for here: nothing else solves the component once the motor rests.
                    program.Finished = true;
                    ScheduleRetry(10);
                    return;
                }

                next = 0;
            }

            // Each entry sent restarts the pacing clock and clears Finished, which matters when a
            // looping program wraps.
            if (now >= starts)
            {
                session.MoveMotor(InstanceGuid, key.Motor, program.Targets[next], absolute: false);
                program.Index = next;
                program.EntryStarted = now;
                program.Finished = false;
            }
            else
                ScheduleRetry((int)Math.Max(10, starts - now)); // wake when the pacing elapses, not only at the slow FPS floor
        }
    }
}
