namespace Rensavel.Services
{
    using System.ServiceProcess;

    internal static class Program
    {
        /// <summary>
        /// Hands the service to the service control manager.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new SxService());
        }
    }
}
