// Stands in for the board maker's debugger library, its command line builder (MideVioronics.TinyCLR.Debugger
// .CommandLineBuilder): the arguments for a tool such as the metadata processor, quoted so that the started program
// gets each one back whole.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MideVioronics.TinyCLR.Debugger
{
    public class CommandLineBuilder
    {
        readonly List<string> arguments = new List<string>();

        public void AddArguments(params string[] args)
        {
            arguments.AddRange(args);
        }

        public override string ToString() => string.Join(" ", arguments.Select(Quote));

        /// <summary>
        /// An argument without spaces, tabs or quotes stays as it is. Otherwise it goes in quotes, a quote in it
        /// escaped as \", and backslashes doubled where they stand before a quote.
        /// </summary>
        static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return argument;

            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }
    }
}
