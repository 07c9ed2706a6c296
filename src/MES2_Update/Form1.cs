/*
 * Keeps a local program folder in step with a release share picked from the machine's IPv4
 * address, then starts the program in that folder. On load, the form chooses the share path and
 * registers share credentials through SendCommand for two subnets. It then either refreshes an
 * existing local folder or copies the whole share into a new one. Any copy failure shows a message
 * and ends the process. Old_FileMove replaces the folder based on dates read from Config.ini
 * files, and SendCommand runs one command in a hidden cmd.exe and logs its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using System.Net;
using System.Net.Sockets;

namespace MES2_Update
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Default share path, kept when no local address matches any of the three prefixes in
        /// Form1_Load.
        /// </summary>
        string strReleaseURL = Properties.Settings.Default.ReleaseURL_5;
        string strLocalConfig = "";
        string strExecuteFile = "";
        string StrPath = Application.StartupPath;

        public Form1()
        {
            InitializeComponent();
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            string hostName = Dns.GetHostName(); //取得本機HostName 
            String ipAddress = "";
            IPHostEntry iPHostEntry = Dns.GetHostEntry(hostName);//透過主機名取得相關資訊
            foreach (IPAddress strAddress in iPHostEntry.AddressList)//取出IP位址
            {
                if (strAddress.AddressFamily == AddressFamily.InterNetwork)//IP4
                {
                    if ((strAddress.ToString().Substring(0, 6) == "10.100") || (strAddress.ToString().Substring(0, 4) == "10.5") || (strAddress.ToString().Substring(0, 5) == "10.11"))
                    {
                        ipAddress = strAddress.ToString();
                        break;
                    }
                }
            }
            // Credentials are registered before Directory.GetFiles reads the share below. The
            // "10.11" branch uses the same share path as "10.5" but registers nothing.
            if (ipAddress.StartsWith("10.100", StringComparison.Ordinal))
            {
                SendCommand("net use \\\\10.100.1.18 \"<SHARE_PASSWORD>\" /user:\"mes share\"");
                strReleaseURL = Properties.Settings.Default.ReleaseURL_100;
            }
            else if (ipAddress.StartsWith("10.5", StringComparison.Ordinal))
            {
                SendCommand("net use \\\\10.5.1.18 \"<SHARE_PASSWORD>\" /user:\"mes share\"");
                strReleaseURL = Properties.Settings.Default.ReleaseURL_5;
            }
            else if (ipAddress.StartsWith("10.11", StringComparison.Ordinal))
            {
                strReleaseURL = Properties.Settings.Default.ReleaseURL_5;
            }

            
            // LastIndexOf finds the last backslash, so "C:\Tools\Upd" becomes "C:\Tools\".
            StrPath = StrPath.Substring(0, StrPath.LastIndexOf("\\") + 1);
            strLocalConfig = "D:\\\\MES2\\";
            strExecuteFile = strLocalConfig + "Sajet MES.exe";
            // dtLast_W keeps its default value unless an existing local file is compared. It then
            // holds the share time of the last file compared, not the newest one, and is passed to
            // the program at launch.
            DateTime dtLast_W = new DateTime();
            DateTime dtLast_L = new DateTime();

            if (Directory.Exists(strLocalConfig))
            {
                Computer pcComputer = new Computer();
                int intUpdateCount = 0;
                int intNewAdd = 0;
                string strFile;
                string[] strFiles = null;
                try
                {
                    // On failure the process exits here, so strFiles is never null past this
                    // point.
                    strFiles = Directory.GetFiles(strReleaseURL);
                }
                catch
                {
                    MessageBox.Show("找不到更新檔路徑資料夾\n請確認已經加入網域，或 Server 名稱設定錯誤！！");
                    GC.Collect();
                    Environment.Exit(Environment.ExitCode);
                }
                string strFilename;

                // Subfolders are copied over with overwrite regardless of dates; any locked file
                // throws and ends the process.
                string[] strDirs = Directory.GetDirectories(strReleaseURL);
                if (strDirs.Length > 0)
                {
                    for (int i = 0; i < strDirs.Length; i++)
                    {
                        strFile = Path.GetFileName(strDirs[i]);
                        try
                        {
                            pcComputer.FileSystem.CopyDirectory(strDirs[i], strLocalConfig + strFile, true);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("SAJET開啟中無法更新，請關閉SAJET，再重新執行！！");
                            GC.Collect();
                            Environment.Exit(Environment.ExitCode);
                        }
                    }
                }

                if (strFiles.Length > 0)
                {
                    for (int i = 0; i < strFiles.Length; i++)
                    {
                        strFilename = Path.GetFileName(strFiles[i]);
                        try
                        {
                            // A file is copied only when the share copy is strictly newer. For
                            // example, a share time of 10:05 and a local time of 10:00 copies the
                            // file and adds one to intUpdateCount. Equal or older share times
                            // leave the local file alone. A missing local file is copied and
                            // counted in intNewAdd.
                            if (File.Exists(strLocalConfig + strFilename))
                            {
                                dtLast_W = File.GetLastWriteTime(strFiles[i]);
                                dtLast_L = File.GetLastWriteTime(strLocalConfig + strFilename);

                                if (dtLast_L < dtLast_W)
                                {
                                    File.Copy(strFiles[i], strLocalConfig + strFilename, true);
                                    intUpdateCount += 1;
                                }
                            }
                            else
                            {
                                File.Copy(strFiles[i], strLocalConfig + strFilename, true);
                                intNewAdd += 1;
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("SAJET開啟中無法更新，請關閉SAJET，再重新執行！！");
                            GC.Collect();
                            Environment.Exit(Environment.ExitCode);
                        }
                    }
                }

                MessageBox.Show("已更新 " + intUpdateCount + "筆 ，新增 " + intNewAdd + "筆", "系統更新通知");
            }
            else
            {
                // A first install needs a D: drive, because strLocalConfig is fixed on it.
                if (!Directory.Exists("D:\\"))
                {
                    MessageBox.Show("系統無D槽，MES2 預設安裝在D槽！！");
                    GC.Collect();
                    Environment.Exit(Environment.ExitCode);
                }
                Computer pcComputer = new Computer();
                try
                {
                    // Copies the whole share, files and subfolders, into the new local folder.
                    pcComputer.FileSystem.CopyDirectory(strReleaseURL, strLocalConfig, true);
                }
                catch (Exception)
                {
                    MessageBox.Show("找不到更新檔路徑資料夾\n請確認已經加入網域，或 Server 名稱設定錯誤！！");
                    GC.Collect();
                    Environment.Exit(Environment.ExitCode);
                }

                MessageBox.Show("系統已更新完成!!", "系統更新通知");
                GC.Collect();
                this.Close();
            }
            // Passes the timestamp in yyyy-MM-dd-HH.mm.ss form; when no file was compared, the
            // default DateTime gives "0001-01-01-00.00.00".
            System.Diagnostics.Process.Start(strExecuteFile, dtLast_W.ToString("yyyy-MM-dd-HH.mm.ss"));
            GC.Collect();
            this.Close();
        }

        /// <summary>
        /// Each Config.ini is read to its end, and the last line's date wins. DateTime.Parse throws
        /// on a line it cannot parse, and these reads sit outside any try.
        /// </summary>
        private void Old_FileMove()
        {
            DateTime dtConfig = new DateTime();
            DateTime dtNet = new DateTime();
            using (StreamReader sr = new StreamReader(strReleaseURL + "Config.ini"))
            {
                while (sr.Peek() > -1)
                {
                    dtConfig = DateTime.Parse(sr.ReadLine());
                }
            }

            if (File.Exists(strLocalConfig + "Config.ini"))
            {
                using (StreamReader sr = new StreamReader(strLocalConfig + "Config.ini"))
                {
                    while (sr.Peek() > -1)
                    {
                        dtNet = DateTime.Parse(sr.ReadLine());
                    }
                }
            }
            else
                dtNet = DateTime.Parse("2000/01/01 07:30:00");

            // When there is no local Config.ini, the fixed 2000 date makes any later share date
            // trigger a full replace.
            if (dtNet < dtConfig)
            {
                Computer pcComputer = new Computer();
                try
                {
                    // The local folder is deleted before copying, so files no longer on the share
                    // disappear locally too.
                    Directory.Delete(strLocalConfig,true);
                    pcComputer.FileSystem.CopyDirectory(strReleaseURL, strLocalConfig, true);
                }
                catch (Exception)
                {
                    MessageBox.Show("SAJET開啟中無法更新，請關閉SAJET，再重新執行！！");
                    GC.Collect();
                    Environment.Exit(Environment.ExitCode);
                }
                MessageBox.Show("系統已更新完成!!","系統更新通知");
                GC.Collect();
                this.Close();
            }
        }
        public static void SendCommand(String command)
        {
            Process process = new Process();
            string ResultEnd = null;

            //指定啟動進程是需要使用的應用程序
            process.StartInfo.FileName = "cmd.exe" ;
            // /Q turns command echo off, so the captured output holds less of cmd's own echoing.
            process.StartInfo.Arguments = "/Q";
            
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            //啟動進程（執行）
            process.Start();
            // Writing "exit" makes cmd end, which closes standard output. Without it, ReadToEnd
            // would wait forever.
            process.StandardInput.WriteLine(command);
            process.StandardInput.WriteLine("exit");
            ResultEnd = process.StandardOutput.ReadToEnd();
            try
            {
                Directory.CreateDirectory("D:\\TORSAVEX");
                // The log name carries the time down to milliseconds, so repeated calls get
                // separate files. Only IOException is caught; other exceptions from creating the
                // folder or writing the file propagate to the caller.
                File.WriteAllText("D:\\TORSAVEX\\str_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt", ResultEnd);
            }
            catch (IOException)
            {
                //無法寫入紀錄時略過，繼續更新
            }
            process.WaitForExit();

            process.Close();
            
        }
    }
}
