using System;
using System.IO;
using System.Text;

namespace Welraro.SoftManager
{
    /// <summary>把运行事件追加到程序数据目录下的日志文件。</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        /// <summary>The program's own data folder; the log and the disabled startup files live here.</summary>
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welraro", "SoftManager"); }
        }

        public static string FilePath { get { return Path.Combine(Folder, "SoftManager.log"); } }

        /// <summary>
        /// Each message becomes one timestamped entry. Writing never throws, so a full disk or a
        /// locked file cannot stop the program.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(FilePath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
