/*
 * Shows message boxes that code can dismiss later. Two constructors open the box on a new thread
 * so they return at once, and one of them composes a four-line test status report from localized
 * strings. The timeout constructor shows the box on the caller's thread and arms a one-shot timer.
 * Close and the timer callback find the dialog window whose title equals the stored caption and
 * send it WM_CLOSE, so the caption is the only link between this object and its box.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Scanner
{
    public class HourGlassMessageBox
    {
        private Timer _timeoutTimer;
        private string _caption;

        [DllImport("user32.dll", SetLastError = true)]
        static extern nint FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern nint SendMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

        private const int WM_CLOSE = 0x0010;

        public HourGlassMessageBox(string text, string caption)
        {
            _caption = caption;

            // Running MessageBox.Show on its own thread keeps the constructor from blocking until
            // the user clicks OK.
            Thread thread = new Thread(() => {
                MessageBox.Show(text, caption);
            });
            thread.Start();
        }


        /// <summary>
        /// ans must hold at least four entries, one per test in display order; 0, 1 and -1 select
        /// the running, passed and failed strings. When ans[0] is none of these, the caller's text
        /// is kept and the later lines are appended to it.
        /// </summary>
        public HourGlassMessageBox(string text, string caption, int[] ans)
        {
            _caption = caption;
            if (ans[0] == 0)
            {
                text = Localization.getString("PleaseWait") + "\n\n" + Localization.getString("NIRrepeatability") + " \t\t" + Localization.getString("testrunning");
            }
            else if (ans[0] == 1)
            {
                text = Localization.getString("PleaseWait") + "\n\n" + Localization.getString("NIRrepeatability") + ": \t\t" + Localization.getString("passed");
            }
            else if (ans[0] == -1)
            {
                text = Localization.getString("PleaseWait") + "\n\n" + Localization.getString("NIRrepeatability") + ": \t\t" + Localization.getString("TestFailed");
            }

            // A running test is listed only when every earlier test has finished, with a blank
            // line above it. For example, {1, 0, 0, 0} shows the first test as passed, the second
            // as running, and nothing for the last two.
            if (ans[1] == 0 && ans[0] != 0)
            {
                text = text +"\n\n"+ Localization.getString("Response") + " \t\t" + Localization.getString("testrunning");
            }
            else if (ans[1] == 1)
            {
                text = text + "\n" + Localization.getString("Response") + ": \t\t" + Localization.getString("passed");
            }
            else if (ans[1] == -1)
            {
                text = text + "\n" + Localization.getString("Response") + ": \t\t" + Localization.getString("TestFailed");
            }
       

            if (ans[2] == 0 && ans[1]!=0 && ans[0] != 0)
            {
                text = text + "\n\n" + Localization.getString("Absorbance") + " \t\t" + Localization.getString("testrunning");
            }
            else if (ans[2] == 1)
            {
                text = text + "\n" + Localization.getString("Absorbance") + ": \t\t" + Localization.getString("passed");
            }
            else if (ans[2] == -1)
            {
                text = text + "\n" + Localization.getString("Absorbance") + ": \t\t" + Localization.getString("TestFailed");
            }
            if (ans[3] == 0 && ans[2] != 0 && ans[1] != 0 && ans[0] != 0)
            {
                text = text + "\n\n" +  Localization.getString("WavelengthAccuracy") + " \t"  + Localization.getString("testrunning");
            }
            else if (ans[3] == 1)
            {
                text = text + "\n" + Localization.getString("WavelengthAccuracy") + ": \t" + Localization.getString("passed");
            }
            else if (ans[3] == -1)
            {
                text = text + "\n" + Localization.getString("WavelengthAccuracy") + ": \t" + Localization.getString("TestFailed");
            }
            Thread thread = new Thread(() => {
                MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            });
            thread.Start();

        }

        public HourGlassMessageBox(string text, string caption, int timeout)
        {
            _caption = caption;
            // One-shot timer, due after timeout milliseconds with an Infinite period. It starts
            // before Show because Show blocks this thread until the box closes.
            _timeoutTimer = new Timer(OnTimerElapsed, null, timeout, Timeout.Infinite);
            MessageBox.Show(text, caption);
        }

        public static void Show(string text, string caption, int timeout)
        {
            new HourGlassMessageBox(text, caption, timeout);
        }

        public void Close()
        {
            // #32770 is the standard dialog window class used by message boxes. A zero handle
            // means no matching box is open, and nothing is sent.
            nint mbWnd = FindWindow("#32770", _caption);
            if (mbWnd != 0)
                SendMessage(mbWnd, WM_CLOSE, 0, 0);
        }

        private void OnTimerElapsed(object state)
        {
            nint mbWnd = FindWindow("#32770", _caption);
            if (mbWnd != 0)
                SendMessage(mbWnd, WM_CLOSE, 0, 0);
            // The timer is released after its single firing.
            _timeoutTimer.Dispose();
        }
    }
}
