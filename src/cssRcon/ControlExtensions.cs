/*
 * Runs the action on the control's UI thread: queued with BeginInvoke from other threads, run
 * directly when already there.
 */
using System;
using System.Windows.Forms;

namespace cssRcon
{
    public static class ControlExtensions
    {
        public static void ExecuteThreadSafe(this Control control, Action action)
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
