namespace VmSetupWizardTypes.Global
{
    /// <summary>
    /// The wizard's callback that shows a stage's progress event.
    /// </summary>
    public delegate void ProgressEventFunc(ProgressEvent progressEvent);
}
