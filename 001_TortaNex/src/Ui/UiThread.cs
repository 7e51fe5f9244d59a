using System;
using System.Windows.Forms;

namespace TortaNex.Ui
{
    internal static class UiThread
    {
        /// <summary>
        /// Runs the action on the control's UI thread. Before the window has a handle there is no
        /// UI thread to go to, and the call runs here.
        /// </summary>
        public static void OnUi(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
