/*
 * Drives the installer stage through the interface and the type-name loading the wizard uses. One
 * test reads the installer log to check the command line and inspects the progress events. The
 * other checks that a missing installer makes Install throw and stops progress reporting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using VmSetupWizardTypes.Global;
using VmSetupWizardTypes.Interfaces;
using VmSetupWizardUtil;
using Xunit;

namespace Tests
{
    public class InstallTests
    {
        /// <summary>
        /// The stage, created by its type name as the wizard does, runs the installer with the quiet command line,
        /// reports its progress, and answers false because no SQL Server and no Windows logon are here.
        /// </summary>
        [Fact]
        public void Install_RunsInstallerWithStrippedValuesAndReportsProgress()
        {
            // Deleting the log first makes sure the lines read below come from this run.
            string strLogPath = Path.Combine(GeneralUtilProvider.RootPath, "Redistr", "x64", "SQLEXPR_x64_ENU.log");
            File.Delete(strLogPath);
            List<ProgressEvent> lstEvents = new List<ProgressEvent>();
            ISetupStagePrereqEngine stage = (ISetupStagePrereqEngine)Activator.CreateInstance(
                Type.GetType("VmSQL2008Installer.VmSQL2008Installer, VmSQL2008Installer", true));
            // The lock is needed because the callback may run on the stage's progress thread while
            // the test reads the list.
            stage.ProgressEventFunction = progressEvent => { lock (lstEvents) { lstEvents.Add(progressEvent); } };
            // The quote in the instance name is expected to be stripped, while the backslash in
            // the account must stay.
            stage.Initialize(new List<object> { "SQL\"EXPRESS", "HOST\\admin", "secret" });

            Assert.False(stage.Install());

            string[] arrArguments = File.ReadAllLines(strLogPath);
            Assert.Contains("/InstanceName=SQLEXPRESS", arrArguments);
            // The last two log lines must be the admin account and then the Administrators group
            // as a separate value.
            Assert.Equal(new[] { "/SQLSYSADMINACCOUNTS=HOST\\admin", "BUILTIN\\Administrators" }, arrArguments.Skip(arrArguments.Length - 2));
            lock (lstEvents)
            {
                // The first event must set up the total bar: resize, reset and overwrite its
                // message with the install message.
                Assert.Equal(ProgressEvent.ProgressEventFlags.RESIZETOTAL | ProgressEvent.ProgressEventFlags.RESETTOTAL |
                             ProgressEvent.ProgressEventFlags.OVERWRITETOTALMSG, lstEvents[0].Flags);
                Assert.Equal(stage.GetProductInstallMessage(), lstEvents[0].TotalMessage);
                // Some event must reset the sub bar to run from 0 to 30 in steps of 1 and replace
                // its message.
                Assert.Contains(lstEvents, progressEvent => progressEvent.Min == 0 && progressEvent.Step == 1 && progressEvent.Max == 30 &&
                                progressEvent.Flags == (ProgressEvent.ProgressEventFlags.RESIZESUB | ProgressEvent.ProgressEventFlags.RESETSUB |
                                                        ProgressEvent.ProgressEventFlags.OVERWRITESUBMSG));
                Assert.Contains(lstEvents, progressEvent => progressEvent.IsStep);
            }
        }

        /// <summary>
        /// When the installer can't be started, Install throws and its progress thread stops reporting.
        /// </summary>
        [Fact]
        public void Install_InstallerMissing_ThrowsAndStopsProgress()
        {
            string strInstallerPath = Path.Combine(GeneralUtilProvider.RootPath, "Redistr", "x64", "SQLEXPR_x64_ENU.exe");
            int nEvents = 0;
            ISetupStagePrereqEngine stage = (ISetupStagePrereqEngine)Activator.CreateInstance(
                Type.GetType("VmSQL2008Installer.VmSQL2008Installer, VmSQL2008Installer", true));
            stage.ProgressEventFunction = progressEvent => Interlocked.Increment(ref nEvents);
            stage.Initialize(new List<object> { "SQLEXPRESS", "HOST\\admin", "secret" });
            // Moving the installer away makes starting it fail, and the finally block puts it back
            // for later tests.
            File.Move(strInstallerPath, strInstallerPath + ".moved");
            try
            {
                Assert.Throws<Win32Exception>(() => stage.Install());
            }
            finally
            {
                File.Move(strInstallerPath + ".moved", strInstallerPath);
            }

            // The first pause lets events already under way land. An unchanged count after the
            // second pause shows the progress thread has stopped.
            Thread.Sleep(1500);
            int nEventsAfterStop = Volatile.Read(ref nEvents);
            Thread.Sleep(1500);
            Assert.Equal(nEventsAfterStop, Volatile.Read(ref nEvents));
        }
    }
}
