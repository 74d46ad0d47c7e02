using System;
using System.Windows.Forms;
using System.Threading;
namespace ObiWan
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A named mutex allows only one running instance; WaitOne(0) returns at once instead
            // of blocking.
            Mutex mutex = new Mutex(false, "BRDI");

            if (mutex.WaitOne(0, false))
            {
                Application.Run(new ObiWanForm());
            }
            else
            {
                MessageBox.Show("Another instance of BaseRefDI.exe is already running.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            mutex.Close();
        }
    }
}
