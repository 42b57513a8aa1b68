/*
 * Serves the named-pipe WCF contract that queries available patches and runs the update program,
 * and defines the host and client proxy both sides use. SelfHealAdminProxy forwards each call over
 * its channel to this SelfHeal service. The service only launches SelfHealUpdate.exe from its own
 * base directory, and only while it holds the SelfHeal state lock. The proxy and the host take the
 * endpoint address from the same generic AbstractWcfHost type, so both sides agree on it.
 */
using System;
using System.IO;
using System.ServiceModel;
using SelfHeal;
using PELVOVANCareToolkit.WcfHelper;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.HighPrivilegeCommonFunc;
using PELVOVANCareToolkit.StateManager;

namespace SelfHealBL.SelfHealWCF
{
    public class SelfHeal : ISelfHealServiceContract
    {
        #region ISelfHealServiceContract Members

        /// <summary>
        /// Returns true only when the patch list for the given priority and culture is non-empty;
        /// any exception, including a null list, gives false.
        /// </summary>
        public bool GetPatchesByPriority(int priority,string cultureFolder)
        {
            bool flag = false;
            try
            {
                global::SelfHeal.SelfHealClient client = new global::SelfHeal.SelfHealClient();
                client.SetLanguage(cultureFolder);
                Patch[] patches = client.GetPatchesByPriority((Priority)priority);
                if (patches.Length > 0)
                {
                    flag = true;
                }
            }
            catch { }

            return flag;
        }

        public int LaunchSelfHeal(string fileName, string commandLine, string workDirectory, bool waitForExit)
        {
            int result = 0;
            // Both paths must resolve to this service's own base directory; anything else returns
            // 0 without running.
            if (!IsSelfHealUpdateProgram(fileName, workDirectory))
            {
                return result;
            }
            // If another holder has the SelfHeal lock, nothing runs and 0 is returned.
            bool lockTaken = AppCore.StateManager.RequestLock(this, LockType.SelfHeal);
            if(lockTaken)
            {
                result = Utilities.GetExitCodeFromProgram(fileName, commandLine, workDirectory,waitForExit);
            }

            // The lock is released only when this call took it and it is still held.
            if (lockTaken && AppCore.StateManager.IsLocked(LockType.SelfHeal))
            {
                AppCore.StateManager.ReleaseLock(LockType.SelfHeal);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Compares full paths ignoring case, and trims trailing backslashes from the directories,
        /// so for a base of "C:\App\" a workDirectory of "c:\app" matches. Empty input or any path
        /// error returns false.
        /// </summary>
        private static bool IsSelfHealUpdateProgram(string fileName, string workDirectory)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(workDirectory))
                return false;
            try
            {
                string baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                string expectedFile = Path.GetFullPath(Path.Combine(baseDirectory, "SelfHealUpdate.exe"));
                return string.Equals(Path.GetFullPath(fileName), expectedFile, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFullPath(workDirectory).TrimEnd('\\'), baseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Binds AbstractWcfHost to this service class and contract; it adds no members of its own.
    /// </summary>
    public class SelfHealAdminHost : AbstractWcfHost<SelfHeal, ISelfHealServiceContract>
    {
    }

    public class SelfHealAdminProxy : ClientBase<ISelfHealServiceContract>, ISelfHealServiceContract
    {
        /// <summary>
        /// Receive and send timeouts are unlimited, so a LaunchSelfHeal call waiting for the
        /// program to exit is never cut off by the binding.
        /// </summary>
        public SelfHealAdminProxy()
            : base(new NetNamedPipeBinding{ReceiveTimeout=TimeSpan.MaxValue,SendTimeout=TimeSpan.MaxValue}, AbstractWcfHost<SelfHeal,ISelfHealServiceContract>.EndpointAddress())
        {
        }

        #region ISelfHealServiceContract Members

        public bool GetPatchesByPriority(int priority,string cultureFolder)
        {
            return Channel.GetPatchesByPriority(priority, cultureFolder);
        }

        public int LaunchSelfHeal(string fileName, string commandLine, string workDirectory, bool waitForExit)
        {
            return Channel.LaunchSelfHeal(fileName, commandLine, workDirectory, waitForExit);
        }

        /// <summary>
        /// Replaces the caller's proxy with a new one and tries to open it up to 50 times,
        /// aborting, recreating and sleeping 500 ms after each failure, about 25 seconds at most.
        /// </summary>
        public static bool WaitForEvent(ref SelfHealAdminProxy instance)
        {
            bool retValue = false;
            int times = 0;
            instance = new SelfHealAdminProxy();

            // A successful Open breaks out before times is incremented, so times stays below 50 on
            // success and reaches exactly 50 only when every attempt failed.
            while (times < 50)
            {
                try
                {
                    instance.Open();
                    break;
                }
                catch
                {                 
                    instance.Abort();
                    instance = new SelfHealAdminProxy();
                    System.Threading.Thread.Sleep(500);
                }
                times++;
            }

            if (times != 50)
            {
                retValue = true;
            }

            return retValue;
        }

        #endregion
    }
    
}
