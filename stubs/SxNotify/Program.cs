// Stand-in for the notifier window program: appends its command line to SxNotify.log beside itself.
// Mono hands it the arguments unquoted, so each /key:value is written back as /key:"value".
using System;
using System.IO;
using System.Linq;

namespace SxNotify
{
    static class Program
    {
        static void Main(string[] args)
        {
            string line = string.Join(" ", args.Select(a => a.StartsWith("/") && a.Contains(":")
                ? a.Substring(0, a.IndexOf(':') + 1) + "\"" + a.Substring(a.IndexOf(':') + 1) + "\""
                : a));
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SxNotify.log"),
                               line + Environment.NewLine);
        }
    }
}
