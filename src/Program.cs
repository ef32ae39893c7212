/*
 * Runs the WinForms message loop with Form1 as the main window.
 */
using System;
using System.Windows.Forms;

namespace SLC1_N
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
