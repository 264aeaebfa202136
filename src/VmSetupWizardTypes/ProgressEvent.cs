using System;

namespace VmSetupWizardTypes.Global
{
    /// <summary>
    /// A change of the wizard's progress bars: the total bar and the sub bar of the running stage.
    /// </summary>
    public class ProgressEvent
    {
        /// <summary>
        /// Says which bar is resized or reset and which message overwritten.
        /// </summary>
        [Flags]
        public enum ProgressEventFlags
        {
            RESIZETOTAL = 1,
            RESETTOTAL = 2,
            OVERWRITETOTALMSG = 4,
            RESIZESUB = 8,
            RESETSUB = 16,
            OVERWRITESUBMSG = 32
        }

        public ProgressEvent(int nMin, int nStep, int nMax, string strSubMessage, string strDetailMessage, int nPosition,
                             string strTotalMessage, ProgressEventFlags eFlags)
        {
            Min = nMin;
            Step = nStep;
            Max = nMax;
            SubMessage = strSubMessage;
            DetailMessage = strDetailMessage;
            Position = nPosition;
            TotalMessage = strTotalMessage;
            Flags = eFlags;
        }

        /// <summary>
        /// An event that only moves the sub bar on by its step.
        /// </summary>
        public ProgressEvent(bool bStep)
        {
            IsStep = bStep;
        }

        public int Min { get; }
        public int Step { get; }
        public int Max { get; }
        public string SubMessage { get; }
        public string DetailMessage { get; }
        public int Position { get; }
        public string TotalMessage { get; }
        public ProgressEventFlags Flags { get; }
        public bool IsStep { get; }
    }
}
