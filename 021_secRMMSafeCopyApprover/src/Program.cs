using System;
using System.Windows.Forms;

namespace secRMMSafeCopyApprover
{
    static class Program
    {
        /// <summary>
        /// The optional first argument names the computer to connect to.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1(args.Length > 0 ? args[0] : ""));
        }
    }
}
