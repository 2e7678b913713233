using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

// The service keeps its files under the working directory, and the pipe has one name.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rensavel.Services.Tests
{
    /// <summary>Runs each test in a new temporary working directory.</summary>
    public abstract class WorkDirectory : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected WorkDirectory()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(Dir, true);
        }

        /// <summary>Calls a method the way a host does, non-public ones too.</summary>
        internal static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target, args);
        }

        /// <summary>Runs an action with the event log kept as files under this directory, and gives their text.</summary>
        internal string Logged(Action action)
        {
            string logDir = Path.Combine(Dir, "log");
            string previousLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previousLog);
            }
            return string.Concat(Directory.GetFiles(logDir, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        internal static object Field(object target, Type type, string field)
        {
            return type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>Sends one request line over the service's pipe and reads the reply line.</summary>
        internal static string Request(string line)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "RensavelLicMngr", PipeDirection.InOut))
            {
                pipe.Connect(10000);
                StreamWriter writer = new StreamWriter(pipe);
                writer.WriteLine(line);
                writer.Flush();
                return new StreamReader(pipe).ReadLine();
            }
        }

        internal static string Cmd(string id, params object[] children)
        {
            return new XElement("cmd", new XAttribute("id", id), children).ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>A licence manager whose licence a test sets, and whose sender it reads.</summary>
    internal class TestLicense : LisenceMgr
    {
        public void Use(string xml)
        {
            this.CurrentLicense = XDocument.Parse(xml);
        }

        public YouSendIt Sender { get { return this.YSI; } }
    }
}
