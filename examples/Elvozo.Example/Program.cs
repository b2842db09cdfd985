using System;
using System.Windows;

namespace Elvozo.Example
{
    /// <summary>
    /// Starts the example window. WPF and Direct3D 11 need Windows: on other systems the program stops at the start of WPF.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            application.Run(new MainWindow());
        }
    }
}
