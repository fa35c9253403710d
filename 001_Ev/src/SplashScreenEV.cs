using System.Drawing;
using System.Windows.Forms;

namespace Ev
{
    /// <summary>Progress window of the picture export.</summary>
    public class SplashScreenFormEV : Form
    {
        public readonly Label lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public SplashScreenFormEV()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Size = new Size(320, 80);
            Controls.Add(lblStatus);
        }
    }

    /// <summary>
    /// Shows SplashScreenFormEV on its own thread: ShowSplashScreen is the thread's start, the
    /// other members may be called from any thread.
    /// </summary>
    public static class SplashScreenEV
    {
        private static SplashScreenFormEV form;
        private static string status = string.Empty;
        private static bool closed;

        public static void ShowSplashScreen()
        {
            lock (typeof(SplashScreenEV))
            {
                closed = false;
                form = new SplashScreenFormEV();
                form.lblStatus.Text = status;
                // A close asked for before the window had a handle is carried out once it shows.
                form.Shown += (s, e) => { if (closed) ((Form)s).Close(); };
            }
            Application.Run(form);
        }

        public static void UdpateStatusText(string text)
        {
            status = text;
            Invoke(f => f.lblStatus.Text = text);
        }

        public static void CloseSplashScreen()
        {
            closed = true;
            Invoke(f => f.Close());
        }

        private static void Invoke(System.Action<SplashScreenFormEV> action)
        {
            lock (typeof(SplashScreenEV))
            {
                SplashScreenFormEV f = form;
                if (f == null || !f.IsHandleCreated || f.IsDisposed)
                    return;
                f.BeginInvoke(new MethodInvoker(() => action(f)));
            }
        }
    }
}
