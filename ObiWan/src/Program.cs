using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
namespace ObiWan
{
    static class Program
    {
        private static FileStream instanceFile;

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

            if (mutex.WaitOne(0, false) && LockInstanceFile())
            {
                Application.Run(new ObiWanForm());
            }
            else
            {
                MessageBox.Show("Another instance of BaseRefDI.exe is already running.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            mutex.Close();
        }

        /// <summary>
        /// Mono keeps a named mutex inside one process, so a lock on a file in the temp folder
        /// also marks the running instance. The lock lasts while instanceFile stays open.
        /// </summary>
        static bool LockInstanceFile()
        {
            try
            {
                instanceFile = new FileStream(Path.Combine(Path.GetTempPath(), "BRDI.lock"), FileMode.OpenOrCreate);
                instanceFile.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
