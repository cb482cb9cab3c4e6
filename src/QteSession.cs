using System;

namespace MimesisEscape
{
    internal enum QteState { Idle, Active, Succeeded, Failed, Cancelled }

    /// <summary>
    /// One attempt: Required separate presses of one key before the window ends. Tick reports the
    /// release exactly once, on the frame the last press lands.
    /// </summary>
    internal sealed class QteSession
    {
        private double deadline;
        private bool waitForRelease;

        internal long Number { get; private set; }
        internal QteState State { get; private set; }
        internal int Progress { get; private set; }
        internal int Required { get; private set; }

        internal void Begin(long number, double now, int required, double seconds, bool keyHeld)
        {
            (Number, State, Progress, Required) = (number, QteState.Active, 0, required);
            deadline = now + seconds;
            // A key already down counts only after it has been released once.
            waitForRelease = keyHeld;
        }

        internal bool Tick(double now, bool isPressed, bool wasPressedThisFrame, bool inputAllowed)
        {
            if (State != QteState.Active) return false;
            if (now >= deadline) { State = QteState.Failed; return false; }
            // A press this frame means the key was released in between.
            if (waitForRelease && isPressed && !wasPressedThisFrame) return false;
            waitForRelease = false;
            if (!wasPressedThisFrame || !inputAllowed || ++Progress < Required) return false;
            State = QteState.Succeeded;
            return true;
        }

        internal double Remaining(double now) => State == QteState.Active ? Math.Max(0, deadline - now) : 0;

        internal void Cancel() { if (State == QteState.Active) State = QteState.Cancelled; }
    }
}
