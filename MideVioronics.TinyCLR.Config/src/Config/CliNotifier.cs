/*
 * Writes user notifications to text writers for the command-line modes, falling back to the
 * console writers when none are given. Info and Warning go to the output writer and Error goes to
 * the error writer. Captions are accepted but never printed.
 */
using System;
using System.IO;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Notifier for the command-line modes. Confirmations are answered yes
    /// when autoConfirm is set; otherwise the user is asked on the console.
    /// </summary>
    public sealed class CliNotifier : IUserNotifier
    {
        private readonly TextWriter output;

        private readonly TextWriter error;

        private readonly bool autoConfirm;

        public CliNotifier(TextWriter output, TextWriter error, bool autoConfirm = false)
        {
            this.output = output ?? Console.Out;
            this.error = error ?? Console.Error;
            this.autoConfirm = autoConfirm;
        }

        public void Info(string message, string caption = null)
        {
            this.output.WriteLine(message);
        }

        public void Warning(string message, string caption = null)
        {
            this.output.WriteLine("Warning: " + message);
        }

        public void Error(string message, string caption = null)
        {
            this.error.WriteLine("Error: " + message);
        }

        public bool Confirm(string message, string caption = null)
        {
            if (this.autoConfirm)
            {
                return true;
            }

            this.output.Write(message + " [y/N]: ");

            // The answer is always read from the console input, even when the output writer is not
            // the console.
            var answer = Console.ReadLine();

            // Only "y" or "yes" in any case confirms. Anything else is a refusal, including an
            // empty line or null at end of input, which matches the [y/N] default shown in the
            // prompt.
            return string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase) || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
