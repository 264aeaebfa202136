/*
 * Installs a SQL Server Express instance by running the bundled setup executable silently, then
 * judges success by whether a connection to the new instance opens. Initialize must run first,
 * because it supplies the instance name, user name and password that Install and CheckInstall
 * read. While setup runs, a second thread started by Install sends a progress pulse each second
 * until Install sets the shared m_bInstallCompleted flag. Install sets that flag after the
 * connection check, or when setup throws inside its try block. The progress callback lives in a
 * static field, so every instance shares it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using VmSetupWizardTypes.Interfaces;
using VmSetupWizardTypes.Global;
using System.Security.Principal;
using VmSetupWizardUtil;
using System.Threading;
using System.Data.SqlClient;

namespace VmSQL2008Installer
{
    class VmSQL2008Installer: ISetupStagePrereqEngine
    {
        private string m_strInstanceName;
        private string m_strUserName;
        private string m_strPwd;
        private bool m_bInstallCompleted;
        /// <summary>
        /// Static, so setting it on one instance changes it for all instances and for any running
        /// progress thread.
        /// </summary>
        private static ProgressEventFunc m_progressEvent;

        public ProgressEventFunc ProgressEventFunction 
        {
            get { return m_progressEvent; }
            set { m_progressEvent = value; }
        }

        public VmSQL2008Installer()
        {
            m_bInstallCompleted = false;
        }

        /// <summary>
        /// Expects at least three entries in this order: instance name, user name, password. Fewer
        /// entries throw ArgumentOutOfRangeException, and a null entry throws on ToString.
        /// </summary>
        public void Initialize(List<object> lstParams)
        {
            m_strInstanceName = lstParams[0].ToString();
            m_strUserName = lstParams[1].ToString();
            m_strPwd = lstParams[2].ToString();
        }

        public bool Install()
        {   
            bool bResult = true;


            //As SQL 2008 makes the gui dissappear during installation, we cannot show the progress bar. It 
            //would load way too late. That's why we show it in the beginning of the installation.
            if (m_progressEvent != null)
            {
                ProgressEvent statusEvent = new ProgressEvent(0, 0, 0, "", "", 0, GetProductInstallMessage(), ProgressEvent.ProgressEventFlags.RESIZETOTAL |
                                                                                                                       ProgressEvent.ProgressEventFlags.RESETTOTAL |
                                                                                                                       ProgressEvent.ProgressEventFlags.OVERWRITETOTALMSG);
                m_progressEvent(statusEvent);
            }
            //Show the progress bar
            Thread updateThread = new Thread(StepProgressBar);
            // The thread loops until m_bInstallCompleted becomes true. As a foreground thread, it
            // keeps the process alive until then.
            updateThread.Start();


            Process proc = new Process();
            string strInstallerPath = GeneralUtilProvider.RootPath + "Redistr\\x64\\SQLEXPR_x64_ENU.exe";

            // Quotes are stripped so a value stays inside its quoted argument; for example, an
            // instance name My"Inst becomes /InstanceName="MyInst". The sysadmin list holds the
            // given user plus the account name translated from a fixed SID, which gives the name
            // as this machine spells it.
            string strParams = "/q /Action=Install /Hideconsole /IACCEPTSQLSERVERLICENSETERMS /Features=SQLENGINE,FULLTEXT /InstanceName=\"" + StripQuotes(m_strInstanceName) + "\" " +
                                "/SQLSVCSTARTUPTYPE=Automatic " +
                                "/AddCurrentUserAsSQLAdmin " +
                                "/NPENABLED=1 " +
                                "/TCPENABLED=1 " +
                                "/SQLSVCACCOUNT=\"NT AUTHORITY\\SYSTEM\" " +
                                "/SQLSYSADMINACCOUNTS=\""  + StripQuotes(m_strUserName) + "\" \"" + new SecurityIdentifier("S-1-5-32-544").
								                                                                                        Translate(typeof(NTAccount)).ToString() + "\"";
            proc.StartInfo.FileName = strInstallerPath;
            proc.StartInfo.Arguments = strParams;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.CreateNoWindow = true;

            try
            {
                GeneralUtilProvider.WaitForInstallerServiceToBeFree(new TimeSpan(0, 5, 0));

                proc.Start();
                // Output is redirected, so it is read to the end before WaitForExit. Waiting first
                // could block forever if setup fills the pipe buffer.
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                // Setup's exit code is never read. Success is decided only by CheckInstall below.
                Thread.Sleep(2000);

                GeneralUtilProvider.WaitForInstallerServiceToBeFree(new TimeSpan(0, 5, 0));
            }
            catch (Exception)
            {
                // Stops the progress thread, which would otherwise wait for a completion that never comes.
                m_bInstallCompleted = true;
                throw;
            }
            finally
            {
                proc.Dispose();
            }

            //There seems to be a posiblility that the installer's cancelled or exited even when succesful.
            //To prevent clumsy situations, we check afterwards if SQL Server has installed
            if (!CheckInstall())
            {
                bResult = false;
            }

            // The flag is set only after CheckInstall, so the progress thread keeps pulsing during
            // the connection attempt, which can last up to its 60-second timeout.
            m_bInstallCompleted = true;
			
            return bResult;
        }

        public string GetProductInstallMessage()
        {
            return "Microsoft SQL Server 2008 R2 Express";
        }

        public string GetProductInstallFailureMessage()
        {
            return "Failed to install " + GetProductInstallMessage();
        }

        /// <summary>
        /// A null value becomes an empty string, so the argument is still built, for example as
        /// /InstanceName="".
        /// </summary>
        private static string StripQuotes(string strValue)
        {
            return strValue == null ? "" : strValue.Replace("\"", "");
        }

        /// <summary>
        /// Runs as the given user and opens a connection to the named local instance with
        /// integrated security. Any exception, from impersonation or from the connection, returns
        /// false instead of propagating.
        /// </summary>
        private bool CheckInstall()
        {
            bool bInstalled = false;

            WindowsImpersonationContext xContext = null;

            try
            {
                xContext = ImpersonatedUser.ImpersonateUser(m_strUserName, m_strPwd);

                //Now we check if the sql instanc is up and running. If that's not the case, it won't think that's it's
                //installed
                string strConnectionString = "Data Source=(local)\\"+ m_strInstanceName +";Initial Catalog=master;Integrated Security=SSPI; connection timeout=60";
                using (SqlConnection objSqlConnection = new SqlConnection(strConnectionString))
                {
                    objSqlConnection.Open();
                    bInstalled = true;
                }

                if (xContext != null)
                {
                    xContext.Undo();
                }
            }
            catch (SqlException)
            {
                bInstalled = false;
            }
            catch (Exception)
            {
                bInstalled = false;
            }
            finally
            {
                if (xContext != null)
                {
                    xContext.Undo();
                    xContext.Dispose();
                }
            }

            return bInstalled;
        }

        private void StepProgressBar()
        {
            // The callback is read once here. If it is null, the thread ends at once and no
            // progress is shown.
            if (m_progressEvent != null)
            {
                int nSleepSeconds = 30;
                int nMin = 0;
                int iIncr = 1;
                ProgressEvent.ProgressEventFlags eventFlags = ProgressEvent.ProgressEventFlags.RESIZESUB | ProgressEvent.ProgressEventFlags.RESETSUB | ProgressEvent.ProgressEventFlags.OVERWRITESUBMSG;

                // The first event is built from 0, 1 and 30 with the resize, reset and overwrite
                // flags for the sub bar.
                ProgressEvent statusEvent = new ProgressEvent(nMin, iIncr, nSleepSeconds, "", "", 0, "", eventFlags);
                m_progressEvent(statusEvent);

                while (!m_bInstallCompleted)
                {
                    Thread.Sleep(1000);
                    nMin += iIncr;
                    // The counter runs from 1 to 30 with a step pulse each second. On the 31st
                    // second it exceeds 30, is reset to 0 and a zero-value overwrite event is
                    // sent, so each cycle lasts 31 seconds.
                    if (nMin > nSleepSeconds)
                    {

                        nMin = 0;
                        m_progressEvent(new ProgressEvent(nMin, 0, 0, "", "", 0, "", ProgressEvent.ProgressEventFlags.OVERWRITESUBMSG));
                    }
                    else
                    {
                        m_progressEvent(new ProgressEvent(true));
                    }
                }
            }
        }
    }
}
