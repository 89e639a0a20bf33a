/*
 * Pairs a recovery action type with a delay, kept as whole milliseconds when given as a TimeSpan,
 * and offers shared presets for common choices.
 */
using System;

namespace ServiceUtilities
{
    public class FailureAction
    {
        /// <summary>
        /// Readonly fixes only the reference; the public setters can still change a shared preset
        /// for every user.
        /// </summary>
        public static readonly FailureAction None = new FailureAction(RecoverAction.None, 0);
        public static readonly FailureAction RestartNow = new FailureAction(RecoverAction.Restart, 0);
        /// <summary>
        /// The TimeSpan constructor stores this fifteen-second delay as 15000.
        /// </summary>
        public static readonly FailureAction RestartFifteenSeconds = new FailureAction(RecoverAction.Restart, new TimeSpan(0, 0, 15));
        public static readonly FailureAction Reboot = new FailureAction(RecoverAction.Reboot, new TimeSpan(0, 0, 0));
        public static readonly FailureAction RunCommand = new FailureAction(RecoverAction.RunCommand, new TimeSpan(0, 0, 0));

        private RecoverAction type;
        public RecoverAction Type { get { return type; } set { type = value; } }

        /// <summary>
        /// The int constructor and setter store the number unchanged.
        /// </summary>
        private int delay;
        public int Delay { get { return delay; } set { delay = value; } }

        public FailureAction() { }
        public FailureAction(RecoverAction actionType, int actionDelay)
        {
            this.Type = actionType;
            this.Delay = actionDelay;
        }
        public FailureAction(RecoverAction actionType, TimeSpan actionDelay)
        {
            this.Type = actionType;
            // Fractions of a millisecond are dropped, so 1.9 ms becomes 1.
            this.Delay = (int)actionDelay.TotalMilliseconds;
        }
    }
}
