using System;
using System.Windows.Forms;

namespace OpenDBTool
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
            // Must run before any window is created, otherwise it throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            // Returns only after the OpenDatabase form closes.
            Application.Run(new OpenDatabase());
        }
    }
}

namespace OpenDBTool.Properties
{
    // Named by "using OpenDBTool.Properties;" in OpenDatabase.cs; the form takes nothing from it.
}
