using System;
using System.Drawing;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using IOComponents;

namespace Firefly2.GH1.Arduino
{
    /// <summary>
    /// Sends a single absolute target per board-and-motor, and only when it changes or a stop is
    /// released.
    /// </summary>
    public class Component_StepperWrite : StepperComponentBase
    {
        public Component_StepperWrite() : base("Stepper Write", "Stepper", "Drive a stepper motor to absolute positions.") { }

        public override Guid ComponentGuid => new("9b7d2c48-5e16-4f0a-8d23-c41a7b96e3d5");
        protected override Bitmap Icon => ComponentIcons.Load("Component_StepperWrite");
        private protected override bool Absolute => true;

        private static readonly ParamDefinition[] inputs =
        {
            BoardInput(),
            MotorInput(),
            PinsInput(),
            ParamDefinition.Create<Param_Integer>("Position", "Ps", "The target position in steps. The motor ramps there (and a new value retargets a motion in flight). Position 0 is set by Zero.", GH_ParamAccess.item, optional: true),
            SpeedInput(),
            AccelerationInput(),
            ZeroInput(),
            StopInput("True decelerates the motor to a halt and holds it. Setting it back to false resumes toward the standing Position."),
        };

        private static readonly ParamDefinition[] outputs = StepperOutputs();

        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        private protected override void ReadMotion(IGH_DataAccess DA, StagedMotion staged)
        {
            // An empty Position leaves Targets empty, so the motor keeps its last target and
            // nothing is sent.
            if (TryGetData(DA, "Position", out int? position) && position.HasValue)
                staged.Targets = new[] { (long)position.Value };
        }

        // The target is sent whenever it differs from the last target sent for this board-and-motor
        // — so turning Stop back to False (or any other solution where an input changed) resumes the
        // standing target; change detection lives in HandleMotion because only the component knows
        // the board-side target between solutions.
        private protected override void HandleMotion(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged)
        {
            bool wasStopped = _stopped.TryGetValue(key, out bool stopped) && stopped;
            // The key is computed even under Stop so a Position changed while stopped is recorded;
            // the release then resends because wasStopped is true.
            string motionKey = staged.Targets.Length > 0 ? MotionKey(staged) : string.Empty;
            if (staged.Stop)
            {
                if (!wasStopped)
                {
                    session.StopMotor(InstanceGuid, key.Motor);
                    _stopped[key] = true;
                }
                // Recording the target here does not suppress the resend on release: the
                // wasStopped check forces it.
                if (motionKey.Length > 0)
                    _lastMotion[key] = motionKey;
                return;
            }

            _stopped[key] = false;
            if (staged.Targets.Length == 0)
                return;

            // Re-sent after a stop is released, or when the target changed.
            if (wasStopped || !_lastMotion.TryGetValue(key, out string? previous) || previous != motionKey)
            {
                session.MoveMotor(InstanceGuid, key.Motor, staged.Targets[0], absolute: true);
                _lastMotion[key] = motionKey;
            }
        }
    }
}
