using System;
using System.IO;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// The version and build date of the running program
    /// </summary>
    public class BuildInformation
    {
        public string VersionString
        {
            get;
            private set;
        }

        /// <summary>
        /// When the program's file was written
        /// </summary>
        public DateTime BuildDate
        {
            get;
            private set;
        }

        public BuildInformation()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            this.VersionString = assembly.GetName().Version.ToString();
            this.BuildDate = File.GetLastWriteTime(assembly.Location);
        }
    }
}
