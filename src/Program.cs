/*
 * Starts the application with visual styles enabled and runs MainForm on a single-threaded
 * apartment thread until it closes.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;

namespace MelmeVo
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
