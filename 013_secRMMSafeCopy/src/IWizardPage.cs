/*
 * Contract for a wizard page: its control, load/save/cancel steps, busy flag and validity.
 */
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    public interface IWizardPage
    {
        UserControl Content { get; }
        void Load();
        void Save();
        void Cancel();
        bool IsBusy { get; }
        bool PageValid { get; }
        string ValidationMessage { get; }
    }

}
