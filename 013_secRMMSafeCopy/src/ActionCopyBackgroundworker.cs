using System.ComponentModel;

namespace secRMMSafeCopy
{
    /// <summary>
    /// The worker a copy (or the CD creation) runs on.
    /// </summary>
    public class ActionCopyBackgroundworker : BackgroundWorker
    {
        public bool m_boolWorkerThreadCompleted = false;
    }
}
