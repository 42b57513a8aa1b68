/*
 * Provides static helpers for running an external program and for showing a native task dialog.
 * GetExitCodeFromProgram starts a hidden, windowless process and can block until it exits.
 * ShowTaskDialog turns a bit mask into standard dialog buttons and centers the dialog on an owner
 * window.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SelfHealBL
{
    public class Utilities
    {
        public const string PLUGIN_BL_NAME = "SelfHealBL";

        public static int GetExitCodeFromProgram(string command, string strCmdLine, string startuppath, bool waitForExit)
        {
            // The result is 0 in three cases: the process is not awaited, the process fails to
            // start, or the process exits with code 0.
            int exitCode = 0;
            try
            {
                Process pp = new Process();
                ProcessStartInfo psInfo = new ProcessStartInfo(command);
                // Only an exact empty string falls back to the current directory, so a null path
                // is assigned unchanged.
                if (startuppath == "")
                {
                    psInfo.WorkingDirectory = Directory.GetCurrentDirectory();
                }
                else
                {
                    psInfo.WorkingDirectory = startuppath;
                }
                psInfo.Arguments = strCmdLine;
                // Setting UseShellExecute to false is what lets CreateNoWindow take effect, and
                // the command must then name an executable.
                psInfo.UseShellExecute = false; //disable shell execution.
                psInfo.RedirectStandardOutput = false;
                psInfo.CreateNoWindow = true;
                psInfo.WindowStyle = ProcessWindowStyle.Hidden;


                pp.StartInfo = psInfo; //Assigns psInfo to the process
				pp.Start();
				if (waitForExit)
				{
					pp.WaitForExit();
					exitCode = pp.ExitCode; //Return the exit code after the exe has exited
				}
            }
            catch
            {
                exitCode = 0; //Return 0 as a default exit code 
            }

            return exitCode;
        }




       /// <summary>
       /// buttonSet is a bit mask: 1 OK, 2 Yes, 4 No, 8 Cancel, 16 Retry, 32 Close. For example, 6
       /// gives Yes and No.
       /// </summary>
       public static TaskDialogResult ShowTaskDialog(string caption, string content, string instruction, int buttonSet, TaskDialogStandardIcon icon, Window parentWindow = null)
		{
			TaskDialog dialog = new TaskDialog();

			TaskDialogStandardButtons buttons = new TaskDialogStandardButtons();

			// OK 
			if ((buttonSet & 1) == 1)
			{
				buttons |= TaskDialogStandardButtons.Ok;
			}

			// CANCEL
			if ((buttonSet & 8) == 8)
			{
				buttons |= TaskDialogStandardButtons.Cancel;
			}

			// YES
			if ((buttonSet & 2) == 2)
			{
				buttons |= TaskDialogStandardButtons.Yes;
			}

			// NO
			if ((buttonSet & 4) == 4)
			{
				buttons |= TaskDialogStandardButtons.No;
			}

			// RETRY
			if ((buttonSet & 16) == 16)
			{
				buttons |= TaskDialogStandardButtons.Retry;
			}

			// CLOSE
			if ((buttonSet & 32) == 32)
			{
				buttons |= TaskDialogStandardButtons.Close;
			}

			dialog.Icon = icon;
			dialog.StandardButtons = buttons;
			dialog.InstructionText = instruction;
			dialog.Caption = caption;
			dialog.Text = content;

			IntPtr parentPtr;

			if (parentWindow != null)
			{
				parentPtr = (new WindowInteropHelper(parentWindow)).Handle;
			}
			else
			{
				// Without an explicit parent, the dialog is owned by the application's main
				// window.
				parentPtr = (new WindowInteropHelper(System.Windows.Application.Current.MainWindow)).Handle;
			}

			dialog.OwnerWindowHandle = parentPtr;
			dialog.StartupLocation = TaskDialogStartupLocation.CenterOwner;

			// Show blocks until the user closes the dialog, then returns the button that was
			// chosen.
			return dialog.Show();
		}

    }
   
}
