using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs FW code in an AppDomain based in a new folder that holds copies of the built assemblies
    /// and the aplxml files a test writes, so the library's singletons read those files.
    /// </summary>
    internal static class FwSandbox
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fwtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs action in the sandbox and returns what it stored with Put.
        /// </summary>
        public static string Run(string dir, Dictionary<string, string> aplxml, CrossAppDomainDelegate action)
        {
            foreach (string dll in Directory.GetFiles(Path.GetDirectoryName(typeof(FwSandbox).Assembly.Location), "*.dll"))
            {
                File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)), true);
            }
            Directory.CreateDirectory(Path.Combine(dir, "aplxml"));
            foreach (KeyValuePair<string, string> file in aplxml)
            {
                File.WriteAllText(Path.Combine(dir, "aplxml", file.Key), file.Value);
            }
            AppDomain domain = AppDomain.CreateDomain("fw", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                domain.SetData("dir", dir);
                domain.DoCallBack(action);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static string Dir
        {
            get { return (string)AppDomain.CurrentDomain.GetData("dir"); }
        }

        public static void Put(string result)
        {
            AppDomain.CurrentDomain.SetData("result", result);
        }

        public static string ApLogXml(int level, int size, int number, string path)
        {
            return "<constants><constant name=\"ApLogLevel\" value=\"" + level + "\" />"
                + "<constant name=\"ApLogSize\" value=\"" + size + "\" />"
                + "<constant name=\"ApLogFileNumber\" value=\"" + number + "\" />"
                + "<constant name=\"ApLogPath\" value=\"" + path + "\" /></constants>";
        }
    }
}
