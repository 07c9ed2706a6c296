// Mono 上的替代品：Windows 的 .NET Framework 內建 Microsoft.VisualBasic.Devices.Computer，
// Debian 的 Mono 沒有，這裡只寫 Form1 呼叫的 Computer.FileSystem.CopyDirectory。
using System.IO;

namespace Microsoft.VisualBasic.Devices
{
    public class Computer
    {
        public FileSystem FileSystem { get; } = new FileSystem();
    }

    public class FileSystem
    {
        /// <summary>
        /// 將來源資料夾的檔案與子資料夾複製到目的資料夾，與已有的內容合併。
        /// </summary>
        public void CopyDirectory(string sourceDirectoryName, string destinationDirectoryName, bool overwrite)
        {
            // The library's CopyDirectory refuses a destination inside the source folder with an
            // exception, but this stub has no such check.
            if (!Directory.Exists(sourceDirectoryName))
            {
                throw new DirectoryNotFoundException(sourceDirectoryName);
            }
            Directory.CreateDirectory(destinationDirectoryName);
            foreach (string strFile in Directory.GetFiles(sourceDirectoryName))
            {
                File.Copy(strFile, Path.Combine(destinationDirectoryName, Path.GetFileName(strFile)), overwrite);
            }
            foreach (string strDir in Directory.GetDirectories(sourceDirectoryName))
            {
                CopyDirectory(strDir, Path.Combine(destinationDirectoryName, Path.GetFileName(strDir)), overwrite);
            }
        }
    }
}
