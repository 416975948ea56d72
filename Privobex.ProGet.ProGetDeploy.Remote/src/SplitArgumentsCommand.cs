/*
 * Splits a command-line string on whitespace outside double quotes, strips every quote character,
 * trims and drops empty pieces, and writes the result as one string array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    [Cmdlet("Split", "Arguments")]
    public sealed class SplitArgumentsCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Arguments { get; set; }

        protected override void ProcessRecord()
        {
            this.WriteObject(
                GetArguments(this.Arguments)
                    .Select(a => a.Trim())
                    .Where(a => !string.IsNullOrEmpty(a))
                    .ToArray()
            );
        }

        private static IEnumerable<string> GetArguments(string arguments)
        {
            bool quotes = false;
            int startIndex = 0;
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] == '"')
                {
                    quotes = !quotes;
                }
                else if (Char.IsWhiteSpace(arguments[i]) && !quotes)
                {
                    // startIndex is set to the whitespace itself, so each later piece starts with
                    // it and is trimmed afterwards, and runs of spaces give blank pieces that are
                    // dropped. For a "b c" d the pieces are a, " b c" and " d", giving a, b c and
                    // d. An unmatched quote keeps the rest as one piece.
                    yield return arguments.Substring(startIndex, i - startIndex).Replace("\"", string.Empty);
                    startIndex = i;
                }
            }

            if (startIndex < arguments.Length)
            {
                yield return arguments.Substring(startIndex, arguments.Length - startIndex).Replace("\"", string.Empty);
            }
        }
    }
}
