using System.Windows;

namespace SYSAFEN.Licensing.Manager.Controls
{
    /// <summary>
    /// Opens the Manager's dialogs and tells whether one of them is open.
    /// </summary>
    public static class ModalDialog
    {
        private static int openDialogCount = 0;

        /// <summary>
        /// Gets a flag determining whether one of the Manager's dialogs currently is open.
        /// </summary>
        public static bool IsAnyDialogOpen
        {
            get { return openDialogCount > 0; }
        }

        /// <summary>
        /// Shows the dialog modally (on the UI thread) and returns its DialogResult.
        /// </summary>
        public static bool? ShowDialog(Window dialog)
        {
            openDialogCount++;
            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                openDialogCount--;
            }
        }
    }
}
