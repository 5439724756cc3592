using System;
using System.Windows.Forms;

namespace WindowsApplication1
{
    /// <summary>
    /// Starts the program with its main form KLC.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new KLC());
        }
    }
}
