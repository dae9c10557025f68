using System;
using System.Windows.Forms;

namespace IXVETRA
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
            // Mono finalizes every object at exit, the shared default font among them; a dialog finalized after it
            // lays out its owner's text boxes with that font and the exit fails.  The font lives as long as the process.
            GC.SuppressFinalize(Control.DefaultFont);
            Application.Run(new Form1());
        }
    }
}
