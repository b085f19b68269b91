using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MideVioronics.TinyCLR.Config
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Contains("-g"))
            {
                return RunWindow();
            }

            return CliRunner.RunAsync(args).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Kept apart from Main, so that a command-line run never loads WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWindow()
        {
            return new Application().Run(new MainWindow());
        }
    }
}
