using System;
using System.Collections.Generic;
using VmSetupWizardTypes.Global;
using VmSetupWizardTypes.Interfaces;

namespace Example
{
    /// <summary>
    /// Does the setup wizard's part: loads the stage by its type name, hands it INSTANCE USER PASSWORD, shows its
    /// progress and messages, and exits 0 when Install answers true, 1 when it answers false.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            ISetupStagePrereqEngine stage = (ISetupStagePrereqEngine)Activator.CreateInstance(
                Type.GetType("VmSQL2008Installer.VmSQL2008Installer, VmSQL2008Installer", true));
            stage.ProgressEventFunction = PrintProgressEvent;
            stage.Initialize(new List<object> { args[0], args[1], args[2] });

            Console.WriteLine(stage.GetProductInstallMessage());
            bool bInstalled = stage.Install();
            if (!bInstalled)
            {
                Console.WriteLine();
                Console.WriteLine(stage.GetProductInstallFailureMessage());
            }
            return bInstalled ? 0 : 1;
        }

        private static void PrintProgressEvent(ProgressEvent progressEvent)
        {
            if (progressEvent.IsStep)
            {
                Console.Write(".");
                return;
            }
            Console.WriteLine("{0}: min {1}, step {2}, max {3}, position {4}, sub \"{5}\", detail \"{6}\", total \"{7}\"",
                              progressEvent.Flags, progressEvent.Min, progressEvent.Step, progressEvent.Max, progressEvent.Position,
                              progressEvent.SubMessage, progressEvent.DetailMessage, progressEvent.TotalMessage);
        }
    }
}
