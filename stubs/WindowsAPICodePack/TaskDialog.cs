// Stand-in for Microsoft.WindowsAPICodePack.Dialogs.TaskDialog: shows the dialog on standard output and answers Ok.
using System;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    [Flags]
    public enum TaskDialogStandardButtons { Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogStandardIcon { Warning, Information }

    public enum TaskDialogStartupLocation { CenterOwner }

    public enum TaskDialogResult { Ok }

    public class TaskDialog
    {
        public TaskDialogStandardIcon Icon { get; set; }
        public TaskDialogStandardButtons StandardButtons { get; set; }
        public string InstructionText { get; set; }
        public string Caption { get; set; }
        public string Text { get; set; }
        public IntPtr OwnerWindowHandle { get; set; }
        public TaskDialogStartupLocation StartupLocation { get; set; }

        /// <summary>
        /// Prints one console line and always returns Ok, unlike the real dialog, which returns the
        /// clicked button.
        /// </summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine("[{0}] {1} {2}", Caption, InstructionText, Text);
            return TaskDialogResult.Ok;
        }
    }
}
