using System;

namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// Event for an MMAd.
    /// </summary>
    public sealed class MMEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the type of event.
        /// </summary>
        public MMEventType Type { get; internal set; }

        /// <summary>
        /// Gets the type of task for the event.
        /// </summary>
        public MMEventTaskType TaskType { get; set; }

        /// <summary>
        /// Gets the exception that occurred.
        /// </summary>
        public MMException Exception { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the MMEventArgs class.
        /// </summary>
        /// <param name="type">The type of MMEvent.</param>
        internal MMEventArgs(MMEventType type)
        {
            // TaskType keeps its enum default and Exception stays null, so handlers should read
            // them only for the event types that set them.
            Type = type;
        }

        /// <summary>
        /// Initializes a new instance of the MMEventArgs class.
        /// </summary>
        /// <param name="task">The type of task performed.</param>
        internal MMEventArgs(MMEventTaskType task)
        {
            // A task-only event is always reported as TaskStarted; this is the only constructor
            // that sets TaskType.
            Type = MMEventType.TaskStarted;
            TaskType = task;
        }

        /// <summary>
        /// Initializes a new instance of the MMEventArgs class.
        /// </summary>
        /// <param name="type">The type of MMEvent.</param>
        /// <param name="exception">The exception.</param>
        internal MMEventArgs(MMEventType type, MMException exception)
        {
            // TaskType is left at its default value here.
            Type = type;
            Exception = exception;
        }
    }
}
