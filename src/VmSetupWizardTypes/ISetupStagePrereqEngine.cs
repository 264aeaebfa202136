using System.Collections.Generic;
using VmSetupWizardTypes.Global;

namespace VmSetupWizardTypes.Interfaces
{
    /// <summary>
    /// A prerequisite stage that the setup wizard loads, hands its parameters and asks to install.
    /// </summary>
    public interface ISetupStagePrereqEngine
    {
        /// <summary>
        /// The wizard's callback for the stage's progress events.
        /// </summary>
        ProgressEventFunc ProgressEventFunction { get; set; }

        void Initialize(List<object> lstParams);

        /// <summary>
        /// Installs the product and answers true only if it is installed.
        /// </summary>
        bool Install();

        string GetProductInstallMessage();

        string GetProductInstallFailureMessage();
    }
}
