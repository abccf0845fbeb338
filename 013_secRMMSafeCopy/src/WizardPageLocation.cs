/*
 * Marks a wizard page as the start, a middle or the end.
 */
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    public enum WizardPageLocation
    {
        Start,
        Middle,
        End
    }

}
