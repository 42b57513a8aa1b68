/*
 * Runs SelfHealUpdate.exe either when the user asks for it or silently in the background, and
 * reports the result through dialogs and notifications. Both launch methods do their work on a
 * background thread. Each opens a SelfHealAdminProxy to the named-pipe service, which checks the
 * program path and runs it under its own lock. UI work is handed back through the UI dispatcher.
 * The manual path calls RestorePluginState on a non-null navigation manager after each dialog,
 * refusal, run or caught failure. The silent path first calls IsRunAutoSelfHeal, which limits runs
 * to once per seven days and sets _patchPriority, which the later patch query reads.
 */
using System;
using System.Diagnostics;
using SelfHeal;
using SelfHealAPI;
using System.IO;
using System.Runtime.InteropServices;

using System.ComponentModel.Composition;
using PELVOVANCareToolkit.APIs;
using SelfHealBL.SelfHealWCF;

namespace SelfHealBL
{
    /// <summary>
    /// The Shared creation policy gives one instance per MEF container, so _SelfhealIsRunning and
    /// _patchPriority are shared by every caller that gets the part from that container.
    /// </summary>
    [Export(typeof(ISelfHeal))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    public class SelfHeal : SelfHealAPI.ISelfHeal
    {
        /// <summary>
        /// Native entry point called by the private AllowSetForegroundWindow() overload at the
        /// bottom of the class, with the id of a VCAdmin process.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Not resolved in the constructor; each path that notifies fetches it from the application
        /// service if it is still null at that point.
        /// </summary>
        [Import]
        PELVOVANCareToolkit.APIs.INotification _notification;
        [Import]
        PELVOVANCareToolkit.Localization.ILocalizationSupport _localizationSupport = null;
        [Import]
        PELVOVANCareToolkit.Localization.ILocalizationService _localization = null;
        [Import]
        PELVOVANCareToolkit.HighPrivilegeCommonFunc.IHighPrivilegeCommonFunc _commonFunc = null;
        [Import]
        PELVOVANCareToolkit.APIs.ILaunchBrowser _launchBrowser = null;        
        /// <summary>
        /// Lazy, so UserAccessControl is only created when the manual path reaches the UAC check.
        /// </summary>
        [Import]
        System.Lazy<PELVOVANCareToolkit.UserAccessControl.UserAccessControl> _userAccessControl = null;

        /// <summary>
        /// Prefix for the manual command line, which is this text followed directly by
        /// GetRegionFolder(), e.g. "manual+" plus the folder name.
        /// </summary>
        const string manualStartvariable = "manual+";
        /// <summary>
        /// Prefix for the silent command line, built the same way as the manual one.
        /// </summary>
        const string silentStartVariable = "silence+";
        /// <summary>
        /// Set only around the manual run. When another SelfHealUpdate process exists and this is
        /// false, the run was not started by the manual path of this instance, so the user is shown
        /// an information dialog.
        /// </summary>
        bool _SelfhealIsRunning = false;
        /// <summary>
        /// Written by IsRunAutoSelfHeal and read by the silent path's patch query, so that check
        /// must run first.
        /// </summary>
        Priority _patchPriority = Priority.All;
        
        /// <summary>
        /// MEF fills [Import] fields only after construction, so here they are still null. Each one
        /// is fetched from the application service, and a later import may overwrite it.
        /// </summary>
        public SelfHeal()
        {
            if (_localizationSupport == null)
            {
               _localizationSupport = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.Localization.ILocalizationSupport>();
            }

            if(_localization == null)
            {
                _localization = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.Localization.ILocalizationService>();
            }

			if (_commonFunc == null)
			{
				_commonFunc = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.HighPrivilegeCommonFunc.IHighPrivilegeCommonFunc>();
		    }

			if (_launchBrowser == null)
			{
				_launchBrowser = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.APIs.ILaunchBrowser>();
			}
        }

        #region ISelfHeal接口实现

        /// <summary>
        /// Returns at once; the checks and the blocking run happen on a background thread. The
        /// order is: audit mode, UAC disabled, an already running SelfHealUpdate, connection
        /// allowed, then the launch through the service.
        /// </summary>
        public void LaunchSelfHeal(PELVOVANCareToolkit.INavigationManager navigationManager)
        {
            System.Threading.Thread thread = new System.Threading.Thread(()=> 
            {
                // In audit mode only a warning dialog is shown and nothing is launched.
                if (PELVOVANCare.Utilities.VCUtilities.AuditMode.InAudit())
                {
                    PELVOVANCareToolkit.App.AppCore.UIDispatcher.Invoke(new Action(() =>
                    {
                        string audit_prohibition_text = GetStringResource("FeatureNotSupportedInAuditMessage");
                        string caption = GetStringResource("02.00_Logo_A");
                        Microsoft.WindowsAPICodePack.Dialogs.TaskDialogResult result = Utilities.ShowTaskDialog(caption, audit_prohibition_text, "", 1, Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardIcon.Warning, null);
                        if (navigationManager != null)
                        {
                            navigationManager.RestorePluginState();
                        }
                    }));
                }
                else if (_userAccessControl.Value.IsUACDisabled())
                {
                    PELVOVANCareToolkit.App.AppCore.UIDispatcher.Invoke(new Action(() =>
                    {
                        string caption = GetStringResource("02.00_Logo_A");
                        string text_uac = GetStringResource("NoticeForUACSetting");
                        Microsoft.WindowsAPICodePack.Dialogs.TaskDialogResult result = Utilities.ShowTaskDialog(caption, text_uac, "", 1, Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardIcon.Warning, null);
                        if (navigationManager != null)
                        {
                            navigationManager.RestorePluginState();
                        }
                    }));
                }
                else
                {
                    // Any process named SelfHealUpdate counts, whoever started it; the loop only
                    // tests whether the array is non-empty.
                    bool IsTaskAlreadyExist = false;
                    Process[] selfhealupdate = Process.GetProcessesByName("SelfHealUpdate");
                    foreach (Process SoftwareUpdateProcess in selfhealupdate)
                    {
                        IsTaskAlreadyExist = true;
                        break;
                    }
                    if (!IsTaskAlreadyExist)
                    {
                        // The connection check is skipped when a run is already in progress. A
                        // refusal restores the plugin state and ends the thread without a dialog
                        // from this code.
                        if (!_launchBrowser.IsConnectionAllowed(true, true))
                        {
                            PELVOVANCareToolkit.App.AppCore.UIDispatcher.Invoke(new Action(() =>
                            {
                                if (navigationManager != null)
                                {
                                    navigationManager.RestorePluginState();
                                }
                            }));
                            return;
                        }
                    }
                    try  
                    {
                        if (!IsTaskAlreadyExist)
                        {
                            // The external flag stays true for the whole run. It is reset after
                            // the run and also in the catch block, so an exception does not leave
                            // it set.
                            PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(true);
                            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SelfHealUpdate.exe");
                            string commandLine = manualStartvariable + _localizationSupport.GetRegionFolder();
                            string workdirectory = AppDomain.CurrentDomain.BaseDirectory;
                            bool waitForExit = true;

                            // If the service cannot be opened nothing runs, but the external flag
                            // is still reset and the plugin state restored.
                            bool isVCAdminRunning = PELVOVANCare.Utilities.VCUtilities.VCCommonFunc.Instance.OpenVCAdminServic();
                            if (isVCAdminRunning)
                            {
                                // Lets the VCAdmin process of this session take the foreground
                                // before the blocking launch call.
                                AllowSetForegroundWindow();
                                int result = 0;
                                _SelfhealIsRunning = true;
                                SelfHealAdminProxy proxy = new SelfHealAdminProxy();

                                // WaitForEvent replaces proxy with a freshly opened instance. If
                                // all 50 open attempts fail, result stays 0 and no notification
                                // follows.
                                if (SelfHealAdminProxy.WaitForEvent(ref proxy))
                                {
                                    // Blocks until the program exits, because waitForExit is true
                                    // and the binding timeouts are unlimited. A 0 result also
                                    // comes back when the service rejects the path or cannot take
                                    // its lock.
                                    result = proxy.LaunchSelfHeal(fileName, commandLine, workdirectory, waitForExit);
                                    proxy.Close();
                                }

                                // Only a positive exit code leads to the history publish and the
                                // notification; 0 and negative codes end quietly.
                                if (result > 0)
                                {
                                    if (_notification == null)
                                    {
                                       _notification = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.APIs.INotification>();
                                    }

                                    // The history change is published before the user is notified,
                                    // so modules showing history get the event first.
                                    PublishInstalledUpdate();

                                    string text_installed = GetStringResource("14.01_Notification_3");
                                    _notification.NotifyUserAsync(false, text_installed, "ViewHistory", NotificationType.Shortcut);
                                }
                                _SelfhealIsRunning = false;
                            }
                            PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(false);
                        }
                        else
                        {
                            // Another SelfHealUpdate is running that this instance did not start,
                            // e.g. from the silent path, so the user is told about it instead of a
                            // second run starting.
                            if(!_SelfhealIsRunning)
                            {
                                PELVOVANCareToolkit.App.AppCore.UIDispatcher.Invoke(new Action(() =>
                                { 
                                    string caption = GetStringResource("02.00_Logo_A");
                                    string text = GetStringResource("14.01_Notification_19");
                                    Microsoft.WindowsAPICodePack.Dialogs.TaskDialogResult result = Utilities.ShowTaskDialog(caption, text, "", 1, Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardIcon.Information, null);
                                }));
                            }
                        }

                        // Reached after a run, a failed service open, or the in-progress dialog.
                        PELVOVANCareToolkit.App.AppCore.UIDispatcher.Invoke(new Action(() =>
                        {
                            if (navigationManager != null)
                            {
                                navigationManager.RestorePluginState();
                            }
                        }));
                    }
                    catch
                    {
                        // Any exception from the launch block ends here; both flags are reset so a
                        // later manual launch is not blocked.
                        _SelfhealIsRunning = false;
                        PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(false);
                        PELVOVANCareToolkit.App.AppCore.UIDispatcher.Invoke(new Action(() =>
                        {
                            if (navigationManager != null)
                            {
                                navigationManager.RestorePluginState();
                            }
                        }));
                    }
                }
            });

            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Each failed check returns quietly, and every exception is swallowed, so a silent run
        /// that fails shows nothing to the user.
        /// </summary>
        public void LaunchSelfHealInSilence()
      {
          System.Threading.Thread thread = new System.Threading.Thread(() =>
          {
              try
              {     
                  //Audit Mode            
                  if (PELVOVANCare.Utilities.VCUtilities.AuditMode.InAudit())
                      return;
                  // Returns when the user is outside the admin group and the VCAdmin check for the
                  // active session returns 0; either condition being satisfied lets the run go on.
                  if (!PELVOVANCare.Utilities.VCUtilities.VCCommonFunc.Instance.IsUserInAdminGroup() && PELVOVANCare.Utilities.VCUtilities.VCCommonFunc.Instance.IsProcessExistsInActiveSession("VCAdmin") == 0)
                      return;
                  // Must come before the patch query, because it writes the last-run timestamp and
                  // sets _patchPriority.
                  if (!IsRunAutoSelfHeal())
                      return;
                  if (!_launchBrowser.IsConnectionAllowed(false,false))
                      return;

                  bool isVCAdminRunning = PELVOVANCare.Utilities.VCUtilities.VCCommonFunc.Instance.OpenVCAdminServic();
                  if (isVCAdminRunning)
                  {
                      SelfHealAdminProxy proxy = new SelfHealAdminProxy();
                      bool HasRecommendPatch = false;

                      if (SelfHealAdminProxy.WaitForEvent(ref proxy))
                      {
                          // The priority travels as an int and the service casts it back to
                          // Priority. The answer is true only when at least one patch came back.
                          HasRecommendPatch = proxy.GetPatchesByPriority((int)_patchPriority, _localizationSupport.GetCurrentCultureName());
                      }

                      // Also taken when the proxy could not be opened, since HasRecommendPatch
                      // then keeps its false value.
                      if (HasRecommendPatch == false)
                         return;

                      if (_notification == null)
                      {
                        _notification = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.APIs.INotification>();
                      }
                      
                      // A passive notification is shown before the blocking run starts.
                      string text_installing = GetStringResource("14.01_Notification_19");
                      _notification.NotifyUserAsync(false, text_installing, "", NotificationType.Passive);

                      string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SelfHealUpdate.exe");
                      string commandLine = silentStartVariable + _localizationSupport.GetRegionFolder();
                      string workdirectory = AppDomain.CurrentDomain.BaseDirectory;
                      bool waitForExit = true;
                      // The channel may have closed or faulted after the patch query. A new
                      // ClientBase proxy opens itself on its first call, so it needs no explicit
                      // Open.
                      if (ProxyIsBroken(proxy))
                          proxy = new SelfHealAdminProxy();
                      int result = proxy.LaunchSelfHeal(fileName, commandLine, workdirectory, waitForExit);

                      proxy.Close();
                      // A positive exit code is reported with a passive notification that carries
                      // the ViewHistory action.
                      if (result > 0 && _notification != null)
                      {
                          string text_installed = GetStringResource("14.01_Notification_3");
                          _notification.NotifyUserAsync(false, text_installed, "ViewHistory", NotificationType.Passive);
                      }
                  }
              }
              catch
              {
              }
          });
          
          thread.IsBackground = true;
          thread.Start();
      }

        /// <summary>
        /// Hands the manual check to the tray executable through a command-line switch; a start
        /// failure is only logged and not rethrown.
        /// </summary>
        public void CheckPELVOVANCareUpdateNow()
        {
            try
            {
                System.Diagnostics.Process.Start("vcsystemtray.exe", "-selfmanualupdate");
            }
            catch (Exception exception)
            {
                PELVOVANCareToolkit.Logger.ILogger logger = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.Logger.ILogger>();
                logger.Log("Failed to start VCSystemTray with Self Update manual check : " + exception.Message, PELVOVANCareToolkit.Logger.Category.General, PELVOVANCareToolkit.Logger.Priority.Normal);
            }
        }

        #endregion


        #region Private functions

        /// <summary>
        /// True for Closed, Closing and Faulted; Created, Opening and Opened count as usable.
        /// </summary>
        bool ProxyIsBroken(SelfHealAdminProxy proxy)
        {
            return (proxy.State == System.ServiceModel.CommunicationState.Closed ||
            proxy.State == System.ServiceModel.CommunicationState.Closing ||
            proxy.State == System.ServiceModel.CommunicationState.Faulted);
        }

        /// <summary>
        /// Returns true when a run is due: no stored timestamp, or one at least seven days old, and
        /// auto-install enabled in the config. For a value stored exactly seven days ago,
        /// AddDays(7) &lt;= Now holds and the run is due. Any exception returns the current flag.
        /// </summary>
        bool IsRunAutoSelfHeal()
        {
            bool flag = false;
            try
            {
                if (PELVOVANCare.Utilities.VCUtilities.AuditMode.InAudit())
                    return false;
                // An empty value means no run was ever recorded. The timestamp is written at once,
                // so even when auto-install is off the next run waits seven days.
                string lastdate = PELVOVANCare.Utilities.VCUtilities.VCCommonFunc.GetRegistryValue("LastRunSelfheal");
                if (string.IsNullOrEmpty(lastdate))
                {
                    flag = true;

                    // Produces year/MM/dd HH:mm:ss with zero padding; for example, month 3 and
                    // minute 5 become "03" and "05".
                    DateTime systemDate = DateTime.Now;
                    string stringSystemDate = String.Format("{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}",
                        systemDate.Year,
                        systemDate.Month,
                        systemDate.Day,
                        systemDate.Hour,
                        systemDate.Minute,
                        systemDate.Second);

                    if (_commonFunc != null)
                        _commonFunc.SetRegistryValue("LastRunSelfheal", stringSystemDate);
                }
                else
                {
                    // A value that cannot be parsed throws; the catch then returns false, since
                    // flag has not been set yet.
                    DateTime dateTime = Convert.ToDateTime(lastdate);

                    if (dateTime.AddDays(7) <= DateTime.Now)
                    {
                        flag = true;
                    }
                }
                if (flag)
                {
                    UpdateConfigSettingMgr configSettingMgr = new UpdateConfigSettingMgr();
                    SelfHealConfigSettings config = configSettingMgr.GetConfigSetting();

                    // Returns false without rewriting the timestamp. When auto-install is off,
                    // each later call after the seven days passes reads the config again.
                    if (!config.AutoInstallUpdates)
                    {
                        return false;
                    }

                    // Only critical patches are queried when the config asks for them; otherwise
                    // all priorities.
                    if (config.AutoInstallOnlyCriticalUpdates)
                        _patchPriority = Priority.Critical;
                    else
                        _patchPriority = Priority.All;

                    // Rewrites the timestamp so the next silent run waits another seven days from
                    // now.
                    DateTime systemDate = DateTime.Now;
                    string stringSystemDate = String.Format("{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}",
                        systemDate.Year,
                        systemDate.Month,
                        systemDate.Day,
                        systemDate.Hour,
                        systemDate.Minute,
                        systemDate.Second);

                    if (_commonFunc != null)
                        _commonFunc.SetRegistryValue("LastRunSelfheal", stringSystemDate);
                }
            }
            catch
            {
            }
            return flag;
        }

        /// <summary>
        /// A missing resource comes back as the key in brackets; for example, key "X" yields "[X]",
        /// so a dialog still shows something.
        /// </summary>
        string GetStringResource(string key)
        {
            if (null == _localization)
            {
                _localization = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.Localization.ILocalizationService>();
            }

            object obj = _localization.GetLocalizedResource("SelfHealBL", key) ?? string.Format("[{0}]", key);
            return obj.ToString();
        }

        /// <summary>
        /// Tells other modules that the install history changed, using the same two-argument shape
        /// as a command line: "-historychanged" and id "0".
        /// </summary>
        void PublishInstalledUpdate()
        {
            string id = "0";
            string parameter = "-historychanged";
            string[] args = new string[2] { parameter, id };
            PELVOVANCareToolkit.PubSub.CommandLineParametersXME publisher = new PELVOVANCareToolkit.PubSub.CommandLineParametersXME();
            publisher.CommandLineParameters = args;
            
            PELVOVANCareToolkit.App.CrossModuleCommunication<PELVOVANCareToolkit.PubSub.CommandLineParametersXME>.Publish(publisher);
        }

        /// <summary>
        /// Allows the VCAdmin process of the current session to bring its window to the foreground.
        /// </summary>
        bool AllowSetForegroundWindow()
        {
            // Returns true only when a VCAdmin process in the caller's session was found and the
            // native call succeeded. The loop stops at the first session match, and an exception
            // while reading one process sets false and moves on to the next.
            bool returnValue = false;
            int sessionId = Process.GetCurrentProcess().SessionId;
            Process[] processes = Process.GetProcessesByName("VCAdmin");
            foreach (Process process in processes)
            {
                try
                {
                    if (process.SessionId.Equals(sessionId))
                    {
                        returnValue = AllowSetForegroundWindow(process.Id);
                        break;
                    }
                }
                catch
                {
                    returnValue = false;
                }
            }
            return returnValue;
        }
        #endregion

    }

}
