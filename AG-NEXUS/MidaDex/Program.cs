/*
 * Starts the Windows Forms application with visual styles on and runs the main window until it
 * closes.
 */
using System;
using System.Windows.Forms;
using MidaDex.Views.Forms;

namespace MidaDex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainController());
        }
    }
}
