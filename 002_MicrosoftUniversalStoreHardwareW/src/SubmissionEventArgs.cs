namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;

    /// <summary>
    /// Progress of a long-running step: current between minimum and maximum, with a message.
    /// </summary>
    public class SubmissionEventArgs : EventArgs
    {
        public SubmissionEventArgs(int minimum, int maximum, int current, string message)
        {
            Minimum = minimum;
            Maximum = maximum;
            Current = current;
            Message = message;
        }

        public int Minimum { get; private set; }

        public int Maximum { get; private set; }

        public int Current { get; private set; }

        public string Message { get; private set; }
    }
}
