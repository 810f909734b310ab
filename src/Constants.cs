using System.IO;

namespace ObdeDex
{
    /// <summary>
    /// Constants
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Folder of user configuration
        /// </summary>
        public static string SettingsFolder
        {
            get
            {
                // This is the machine-wide common application data folder, shared by all users.
                // CreateDirectory does nothing when the folder exists, so every read guarantees
                // the folder is there.
                var s = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "LanleTro");
                Directory.CreateDirectory(s);
                return s;
            }
        }

        /// <summary>
        /// Folder of the application
        /// </summary>
        public static string ApplicationFolder => Path.GetDirectoryName(
            typeof(Constants).Assembly.Location);
    }
}
