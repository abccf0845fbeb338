using System.Windows;
using System.Windows.Threading;

namespace secRMMSafeSync
{
    /// <summary>
    /// Shows a window modelessly and returns only when it is closed, running a nested dispatcher
    /// frame meanwhile so the window and background work stay live.
    /// </summary>
    internal sealed class ShowAndWaitHelper
    {
        private readonly Window m_Window;

        internal ShowAndWaitHelper(Window Window_in)
        {
            m_Window = Window_in;
        }

        internal void ShowAndWait()
        {
            DispatcherFrame frame = new DispatcherFrame();
            m_Window.Closed += (sender, e) => frame.Continue = false;
            m_Window.Show();
            Dispatcher.PushFrame(frame);
        }
    }
}
