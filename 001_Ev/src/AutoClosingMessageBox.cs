using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Ev
{
    /// <summary>
    /// Funkcion to show Message Box, automatically close, with define time
    /// </summary>
    public class AutoClosingMessageBox
    {
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="text"></param>
        /// <param name="caption"></param>
        /// <param name="timeout"></param>
        AutoClosingMessageBox(string text, string caption, int timeout)
        {
            // The caption is kept because the timer callback finds the dialog by its window title,
            // not by a handle.
            this.caption = caption;
            this.threadId = (uint)AppDomain.GetCurrentThreadId();
            // The timer fires once after timeout ms; Infinite as the period stops it from
            // repeating. It is started before Show because Show blocks until the box is closed.
            this.timer = new System.Threading.Timer(OnTimerElapsed, null, timeout, System.Threading.Timeout.Infinite);
            // This call blocks the calling thread until the box closes, either from the user or
            // from the timer.
            MessageBox.Show(text, caption);
            lock (sync) { closed = true; }
        }

        /// <summary>
        /// Same as the other constructor, but the box also shows the given icon.
        /// </summary>
        AutoClosingMessageBox(string text, string caption, MessageBoxIcon msgIcon, int timeout)
        {
            this.caption = caption;
            // The timer must be armed before the blocking Show call, or it would only start after
            // the user had closed the box.
            this.threadId = (uint)AppDomain.GetCurrentThreadId();
            this.timer = new System.Threading.Timer(OnTimerElapsed, null, timeout, System.Threading.Timeout.Infinite);
            MessageBox.Show(text, caption, MessageBoxButtons.OK, msgIcon);
            lock (sync) { closed = true; }
        }

        /// <summary>
        /// Shows a message box that will automatically close after a timeout.
        /// </summary>
        /// <param name="text">Message to show.</param>
        /// <param name="caption">Form caption/title.</param>
        /// <param name="timeout">Timeout in ms.</param>
        public static void Show(string text, string caption, int timeout)
        {
            // The instance is only created for its side effect; the constructor shows the box and
            // returns after it closes.
            new AutoClosingMessageBox(text, caption, timeout);
        }

        /// <summary>
        /// Shows a message box that will automatically close after a timeout.
        /// </summary>
        /// <param name="text">Message to show.</param>
        /// <param name="caption">Form caption/title.</param>
        /// <param name="timeout">Timeout in ms.</param>
        public static void Show(string text, string caption, MessageBoxIcon msgIcon, int timeout)
        {
            new AutoClosingMessageBox(text, caption, msgIcon, timeout);
        }

        /// <summary>
        /// Close dialog
        /// </summary>
        void OnTimerElapsed(object state)
        {
            // This runs on a thread pool thread, not the UI thread. Only a dialog window with
            // this title owned by the thread that showed this box matches.
            lock (sync)
            {
                if (!closed)
                {
                    IntPtr mbWnd = FindWindow("#32770", caption);
                    // If the user has already closed the box, FindWindow returns IntPtr.Zero and nothing
                    // is sent.
                    if (mbWnd != IntPtr.Zero && GetWindowThreadProcessId(mbWnd, IntPtr.Zero) == threadId)
                    {
                        // pokud je okno otevreno, provede se jeho ukonceni
                        SendMessage(mbWnd, 0x0010, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            // The timer is disposed in every case, so each instance fires at most once.
            timer.Dispose();
        }

        /// <summary>
        /// Handle of the message box window, IntPtr.Zero if it doesn't exist
        /// </summary>
        /// <param name="lpClassName"></param>
        /// <param name="lpWindowName"></param>
        /// <returns></returns>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Send Message - to Dialog
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        System.Threading.Timer timer;
        string caption;
        uint threadId;
        bool closed;
        readonly object sync = new object();
    }
}
