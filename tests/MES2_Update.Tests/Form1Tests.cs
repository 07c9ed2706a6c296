/*
 * Tests MES2_Update.exe by running it under Mono as a child process inside a per-test temporary
 * folder that represents a PC. The program's config has its release share paths rewritten to a
 * temporary release folder. Each test builds the PC and release folders, then calls Run and checks
 * which files end up on the PC. Run copies the program in, starts it through sh with the stubs
 * folder first on PATH, and presses Enter until the program exits. It then removes the copied
 * program files. Dispose deletes the whole root afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MES2_Update.Tests
{
    // 每個測試建立一個代表 PC 的資料夾（Mono 上 "D:\\MES2\" 是其中的一個資料夾名稱）與更新檔資料夾
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// The literal yields D:\\MES2\ with real backslashes, which Linux treats as ordinary
        /// characters, so this is one folder name under the PC folder.
        /// </summary>
        const string strLocal = "D:\\\\MES2\\";
        /// <summary>
        /// xUnit creates a new instance per test, so the GUID gives every test its own root.
        /// </summary>
        readonly string strRoot = Path.Combine(Path.GetTempPath(), "MES2_Update.Tests", Guid.NewGuid().ToString("N"));
        readonly string strPC;
        readonly string strRelease;

        public Form1Tests()
        {
            strPC = Directory.CreateDirectory(Path.Combine(strRoot, "pc")).FullName;
            strRelease = Directory.CreateDirectory(Path.Combine(strRoot, "release")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(strRoot, true);
        }

        string Write(string strDir, string strName, DateTime dtWrite)
        {
            string strFile = Path.Combine(strDir, strName);
            Directory.CreateDirectory(Path.GetDirectoryName(strFile));
            // The file's text is the folder it was written to, so asserts can tell by content
            // whether a PC file came from the release folder or stayed local.
            File.WriteAllText(strFile, strDir);
            // This is set after writing, because the write itself stamps the current time.
            File.SetLastWriteTime(strFile, dtWrite);
            return strFile;
        }

        string PC(string strName)
        {
            return Path.Combine(strPC, strName);
        }

        // 複製程式到 PC 資料夾並執行，期間按 Enter 關閉訊息視窗，傳回程式印出的內容
        string Run(string strReleaseURL_5, string strReleaseURL_100 = null, string strStartCommand = "exec mono MES2_Update.exe")
        {
            string strBin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(strBin, "MES2_Update.exe"), PC("MES2_Update.exe"));
            File.Copy(Path.Combine(strBin, "Microsoft.VisualBasic.dll"), PC("Microsoft.VisualBasic.dll"));
            // Both share paths in the config are pointed at test folders. With no second release,
            // the 10.100 path becomes "none" and leads nowhere.
            File.WriteAllText(PC("MES2_Update.exe.config"), File.ReadAllText(Path.Combine(strBin, "MES2_Update.exe.config"))
                .Replace("\\\\10.5.1.18\\MES2\\", strReleaseURL_5).Replace("\\\\10.100.1.18\\MES2\\", strReleaseURL_100 ?? "none"));
            // The command runs via sh -c, so a test can wrap mono in other commands such as
            // unshare.
            ProcessStartInfo psi = new ProcessStartInfo("sh", "-c '" + strStartCommand + "'");
            psi.WorkingDirectory = strPC;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // Putting the stubs folder five levels above the bin directory first on PATH means
            // executables there are found before system ones.
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(strBin, "../../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
            string strOutput;
            using (Process process = Process.Start(psi))
            {
                // Output is read asynchronously before waiting, so a full pipe cannot stall the
                // child.
                var output = process.StandardOutput.ReadToEndAsync();
                // This allows up to 120 waits of 500 ms, about 60 seconds. After each wait that
                // times out, Return is sent to dismiss a message box.
                for (int i = 0; i < 120 && !process.WaitForExit(500); i++)
                {
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
                Assert.True(process.HasExited, "MES2_Update did not end");
                strOutput = output.Result;
            }
            // Deleting the copied files leaves only what the program itself created, which tests
            // such as Install_WithoutDriveD rely on.
            File.Delete(PC("MES2_Update.exe"));
            File.Delete(PC("Microsoft.VisualBasic.dll"));
            File.Delete(PC("MES2_Update.exe.config"));
            return strOutput;
        }

        [Fact]
        public void Install_CopiesWholeReleaseToMES2()
        {
            // A folder named D:\ makes drive D appear to exist.
            Directory.CreateDirectory(PC("D:\\"));
            Write(strRelease, "Sajet MES.exe", DateTime.Now);
            Write(strRelease, "sub/b.dll", DateTime.Now);

            Run(strRelease);

            Assert.True(File.Exists(PC(strLocal + "/Sajet MES.exe")));
            Assert.True(File.Exists(PC(strLocal + "/sub/b.dll")));
        }

        [Fact]
        public void Install_WithoutDriveD_CreatesNothing()
        {
            // No D:\ folder is created, so drive D appears missing.
            Write(strRelease, "Sajet MES.exe", DateTime.Now);

            Run(strRelease);

            Assert.Empty(Directory.GetFileSystemEntries(strPC));
        }

        [Fact]
        public void Update_CopiesNewerAndMissingFilesAndSubfolders()
        {
            Directory.CreateDirectory(PC(strLocal));
            // The old stamp is two days ago and the new one is one day ago. older.txt should be
            // replaced, newer.txt kept, and added.txt copied.
            DateTime dtOld = DateTime.Now.AddDays(-2), dtNew = DateTime.Now.AddDays(-1);
            Write(strPC, strLocal + "older.txt", dtOld);
            Write(strRelease, "older.txt", dtNew);
            Write(strPC, strLocal + "newer.txt", dtNew);
            Write(strRelease, "newer.txt", dtOld);
            Write(strRelease, "added.txt", dtOld);
            Write(strRelease, "sub/b.dll", dtOld);

            Run(strRelease);

            Assert.Equal(strRelease, File.ReadAllText(PC(strLocal + "older.txt")));
            Assert.Equal(strPC, File.ReadAllText(PC(strLocal + "newer.txt")));
            Assert.Equal(strRelease, File.ReadAllText(PC(strLocal + "added.txt")));
            Assert.True(File.Exists(PC(strLocal + "sub/b.dll")));
        }

        [Fact]
        public void Update_SajetRunning_AsksToCloseItInsteadOfCrashing()
        {
            // 以執行中的程式代表開啟中的 SAJET：Linux 不允許寫入執行中的執行檔
            string strSajet = PC(strLocal + "Sajet MES.exe");
            Directory.CreateDirectory(PC(strLocal));
            // A copy of sleep is used as the running executable. Its write time is set a day back
            // so the release copy counts as newer.
            File.Copy("/bin/sleep", strSajet);
            File.SetLastWriteTime(strSajet, DateTime.Now.AddDays(-1));
            Write(strRelease, "Sajet MES.exe", DateTime.Now);

            // The file path is passed as $0, so "sleep 60" runs under the path of the Sajet
            // executable.
            using (Process sajet = Process.Start("sh", "-c 'exec \"$0\" 60' '" + strSajet + "'"))
            {
                string strOutput = Run(strRelease);
                sajet.Kill();
                // Only the absence of any exception text in the output is checked.
                Assert.DoesNotContain("Exception", strOutput);
            }
        }

        [Fact]
        public void Update_ReleaseUnreachable_CopiesNothing()
        {
            Directory.CreateDirectory(PC(strLocal));

            // This release folder never exists.
            Run(Path.Combine(strRoot, "missing/"));

            // Only the MES2 folder may remain, with no copied files or logs.
            Assert.Equal(new[] { PC(strLocal) }, Directory.GetFileSystemEntries(strPC));
        }

        [Fact]
        public void Update_SubfolderBlocked_CopiesNoReleaseFile()
        {
            Directory.CreateDirectory(PC(strLocal));
            // A file named sub stops the program from creating the sub folder. The next assert
            // then shows that a.txt is not copied either.
            Write(strPC, strLocal + "sub", DateTime.Now);
            Write(strRelease, "sub/b.dll", DateTime.Now);
            Write(strRelease, "a.txt", DateTime.Now);

            Run(strRelease);

            Assert.False(File.Exists(PC(strLocal + "a.txt")));
        }

        [Fact]
        public void Network100_LogsOnAndTakesReleaseURL_100()
        {
            Directory.CreateDirectory(PC("D:\\"));
            string strRelease100 = Path.GetDirectoryName(Write(strRoot, "release100/from100.txt", DateTime.Now)) + "/";
            Write(strRelease, "from5.txt", DateTime.Now);

            Run(strRelease, strRelease100, "unshare -n sh -c \"ip link set lo up; ip addr add 10.100.0.5/32 dev lo; exec mono MES2_Update.exe\"");

            Assert.True(File.Exists(PC(strLocal + "/from100.txt")));
            Assert.False(File.Exists(PC(strLocal + "/from5.txt")));
            // Log files land in the PC folder with D:\TORSAVEX\ as part of their file name, and
            // Assert.Single requires exactly one.
            string[] strLogs = Directory.GetFiles(strPC, "D:\\TORSAVEX\\str_*.txt");
            Assert.Contains("net use \\\\10.100.1.18", File.ReadAllText(Assert.Single(strLogs)));
        }
    }
}
