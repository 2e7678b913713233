// Stand-in for the Windows service control manager, which Mono lacks. It runs a service assembly in
// a domain with the service's config file, as mono-service does, calls OnStart, passes each number
// read from standard input to OnCustomCommand, and calls OnStop at the end of input.
// Usage: ServiceControl.exe <service.exe> [start arguments]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceControl
{
    static class Program
    {
        static int Main(string[] args)
        {
            string assembly = Path.GetFullPath(args[0]);
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                AppDomainSetup setup = new AppDomainSetup();
                setup.ApplicationBase = Path.GetDirectoryName(assembly);
                setup.ConfigurationFile = assembly + ".config";
                AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(assembly), null, setup);
                return domain.ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }

            Type type = Assembly.LoadFrom(assembly).GetTypes().First(t => t.IsSubclassOf(typeof(ServiceBase)));
            ServiceBase service = (ServiceBase)Activator.CreateInstance(type, true);
            Console.WriteLine("OnStart: " + service.ServiceName);
            Call(service, "OnStart", new object[] { args.Skip(1).ToArray() });

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int command;
                if (!int.TryParse(line.Trim(), out command)) continue;
                Console.WriteLine("OnCustomCommand: " + command);
                Call(service, "OnCustomCommand", command);
            }

            Console.WriteLine("OnStop: " + service.ServiceName);
            Call(service, "OnStop");
            return 0;
        }

        static void Call(ServiceBase service, string method, params object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
