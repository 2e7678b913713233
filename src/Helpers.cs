namespace Rensavel.Services
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using Microsoft.Win32;

    internal static class Helpers
    {
        /// <summary>
        /// The message of the last launch failure.
        /// </summary>
        public static string LastException = String.Empty;

        /// <summary>
        /// Starts a command line: a quoted program path, then its arguments.
        /// </summary>
        public static bool LaunchAppIntoDifferentSession(string commandLine)
        {
            string program = commandLine;
            string arguments = String.Empty;
            int end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) : commandLine.IndexOf(' ');
            if (end > 0)
            {
                program = commandLine.Substring(0, end).Trim('"');
                arguments = commandLine.Substring(end + 1).Trim();
            }
            try
            {
                // Mono does not find a program by a relative path (CommonProgramFiles is empty there).
                ProcessStartInfo info = new ProcessStartInfo(Path.GetFullPath(program), arguments);
                info.UseShellExecute = false;
                Process.Start(info);
                return true;
            }
            catch (Exception e)
            {
                LastException = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Launches the notifier window SxNotify.exe with the given arguments.
        /// </summary>
        public static void RunNotifier(string args)
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string sxNotify = Path.Combine(Path.Combine(pf, "SxCapture"), "SxNotify.exe");
            if (!LaunchAppIntoDifferentSession("\"" + sxNotify + "\" " + args))
            {
                EventLog.WriteEntry("RensavelLicMngr", "Helpers::RunNotifier()::Exception() = " + LastException);
            }
        }

        /// <summary>
        /// Adds one to the count of a scanner model under its family's registry key.
        /// </summary>
        public static void UpdateScanningHardwareCounts(string model, string family)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rensavel\Hardware\" + family))
            {
                int count = Convert.ToInt32(key.GetValue(model, 0));
                key.SetValue(model, count + 1, RegistryValueKind.DWord);
            }
        }
    }
}
