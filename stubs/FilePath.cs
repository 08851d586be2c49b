// Stand-in for GSF.IO.FilePath. ConnectToNetworkShare is a plain stand-in that connects nothing:
// no network share can be reached from these machines.

using System;
using System.IO;
using System.Reflection;

namespace GSF.IO
{
    public static class FilePath
    {
        /// <summary>
        /// The machine's common application data folder joined with the running program's name,
        /// created where missing.
        /// </summary>
        public static string GetCommonApplicationDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Assembly.GetEntryAssembly().GetName().Name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void ConnectToNetworkShare(string sharename, string userName, string password, string domain)
        {
        }
    }
}
