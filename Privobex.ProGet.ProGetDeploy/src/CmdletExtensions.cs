/*
 * Extension methods that format text with string.Format and send it either as a line to the host
 * UI or to the cmdlet's verbose stream. Every overload formats first and then funnels into the
 * single-string WriteHost or the base Cmdlet.WriteVerbose. Host output is dropped when the cmdlet
 * has no host or the host has no UI, while a null cmdlet throws.
 */
using System;
using System.Management.Automation;

namespace Privobex.ProGet.ProGetDeploy
{
    internal static class CmdletExtensions
    {
        public static void WriteHost(this PSCmdlet cmdlet, string text)
        {
            if (cmdlet == null)
                throw new ArgumentNullException("cmdlet");

            // A missing host or UI drops the text instead of throwing, so callers need no checks
            // of their own.
            var host = cmdlet.Host;
            if (host == null)
                return;

            var ui = host.UI;
            if (ui == null)
                return;

            ui.WriteLine(text);
        }
        public static void WriteHost(this PSCmdlet cmdlet, string format, object arg0)
        {
            // Formatting runs before the null-cmdlet check, so a bad format string raises
            // FormatException first.
            cmdlet.WriteHost(string.Format(format, arg0));
        }
        public static void WriteHost(this PSCmdlet cmdlet, string format, object arg0, object arg1)
        {
            cmdlet.WriteHost(string.Format(format, arg0, arg1));
        }
        public static void WriteHost(this PSCmdlet cmdlet, string format, object arg0, object arg1, object arg2)
        {
            cmdlet.WriteHost(string.Format(format, arg0, arg1, arg2));
        }
        public static void WriteHost(this PSCmdlet cmdlet, string format, params object[] args)
        {
            cmdlet.WriteHost(string.Format(format, args));
        }

        public static void WriteVerbose(this Cmdlet cmdlet, string format, object arg0)
        {
            // This resolves to the instance Cmdlet.WriteVerbose(string), because instance methods
            // win over extensions, so it does not recurse.
            cmdlet.WriteVerbose(string.Format(format, arg0));
        }
        public static void WriteVerbose(this Cmdlet cmdlet, string format, object arg0, object arg1)
        {
            cmdlet.WriteVerbose(string.Format(format, arg0, arg1));
        }
        public static void WriteVerbose(this Cmdlet cmdlet, string format, object arg0, object arg1, object arg2)
        {
            cmdlet.WriteVerbose(string.Format(format, arg0, arg1, arg2));
        }
        public static void WriteVerbose(this Cmdlet cmdlet, string format, params object[] args)
        {
            cmdlet.WriteVerbose(string.Format(format, args));
        }
    }
}
