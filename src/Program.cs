using System.Reflection;
using System.Threading;
using log4net;
using log4net.Config;

namespace XDAPQVDL
{
    public static class Program
    {
        public static void Main()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            new DataExportEngine().Start();

            // Both polling loops run on background threads; wait until the process is stopped (Ctrl+C)
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
