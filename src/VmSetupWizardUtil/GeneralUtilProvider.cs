using System;
using System.IO;
using System.Threading;

namespace VmSetupWizardUtil
{
    /// <summary>
    /// Helpers that the wizard's stages share.
    /// </summary>
    public static class GeneralUtilProvider
    {
        /// <summary>
        /// The wizard's folder, always ending with a separator.
        /// </summary>
        public static string RootPath
        {
            get
            {
                string strBase = AppDomain.CurrentDomain.BaseDirectory;
                return strBase.EndsWith(Path.DirectorySeparatorChar.ToString()) ? strBase : strBase + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Waits while the Windows Installer's execution mutex is held by other work, at most tsMaxWait.
        /// Answers true when the installer is free, at once when no such mutex exists.
        /// </summary>
        public static bool WaitForInstallerServiceToBeFree(TimeSpan tsMaxWait)
        {
            Mutex objMutex;
            if (!Mutex.TryOpenExisting("Global\\_MSIExecute", out objMutex))
            {
                return true;
            }

            using (objMutex)
            {
                bool bFree;
                try
                {
                    bFree = objMutex.WaitOne(tsMaxWait);
                }
                catch (AbandonedMutexException)
                {
                    bFree = true;
                }

                if (bFree)
                {
                    objMutex.ReleaseMutex();
                }
                return bFree;
            }
        }
    }
}
