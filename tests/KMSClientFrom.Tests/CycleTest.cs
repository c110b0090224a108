using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KMSClientFrom.Tests
{
    // Each test runs Form1's own code in a new working folder, against the stand-ins that it starts itself.
    public class CycleTest : IDisposable
    {
        /// <summary>
        /// Five levels up from the test's output folder; moving the project or changing its output
        /// path breaks every path built from this.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        private readonly string previousFolder = Environment.CurrentDirectory;
        private readonly string work = Path.Combine(Path.GetTempPath(), "kms-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> servers = new List<Process>();
        private readonly Form1 form = new Form1();

        public CycleTest()
        {
            Directory.CreateDirectory(work);
            // Form1 works relative to the current directory (ServiceSetup.xml, LOG, fileTemp,
            // kiosk). That directory is process-wide, which is why the assembly turns off parallel
            // tests.
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            // Servers started by the test are stopped before the folder they serve from is
            // deleted.
            foreach (Process server in servers)
                server.Kill();
            form.Dispose();
            Environment.CurrentDirectory = previousFolder;
            Directory.Delete(work, true);
        }

        private void Call(string method)
        {
            // Run and DeleteLog are non-public, so they are reached by reflection. Any exception
            // they throw arrives wrapped in TargetInvocationException.
            typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        private void StartServer(int port, string arguments)
        {
            servers.Add(Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false }));
            // Polls until the port accepts a connection. After 100 failed tries (about 10 seconds)
            // the filter no longer matches and the SocketException fails the test.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        private void Zip(string path, params string[] entries)
        {
            // Zips go under work/ftp, the root the FTP server serves, so the path here is also the
            // remote name given in a job.
            string zipFile = Path.Combine(work, "ftp", path);
            Directory.CreateDirectory(Path.GetDirectoryName(zipFile));
            using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                foreach (string name in entries)
                    using (StreamWriter entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write(name);
        }

        private string Log()
        {
            return File.ReadAllText(Path.Combine(work, "LOG", DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("yyyyMMdd") + "_LOG.TXT"));
        }

        [Fact]
        public void OneCycleUpdatesTheKioskAndReportsEachJob()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceSetup.xml"), Path.Combine(work, "ServiceSetup.xml"));
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\KioskPlafotm", "kioskId", "K001");
            Zip("a/b/c/file.zip", "sub/app.txt", "setting.ini");
            // Jobs that must fail: a missing zip, an entry that climbs out of the unzip folder, and a copy that
            // cannot create kiosk/locked because a file stands there.
            Zip("a/b/d/slip.zip", "../../../../../escaped.txt");
            Zip("a/b/e/blocked.zip", "locked/app.txt");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(work, "kiosk")).FullName, "locked"), "");
            StartServer(2121, "-m pyftpdlib -i 127.0.0.1 -p 2121 -d ftp -u kiosk -P kiosk");
            // Each job is KioskId,JobID,JobDetailID,FileName. For example
            // "K001,2,21,a/b/c/missing.zip" must come back as
            // JobID=2&JobDetailID=21&FileName=a/b/c/missing.zip&Status=0.
            StartServer(8080, Path.Combine(Stubs, "kms_server.py") + " 8080 record.txt K001,1,11,a/b/c/file.zip K001,2,21,a/b/c/missing.zip K001,3,31,a/b/d/slip.zip K001,4,41,a/b/e/blocked.zip");
            // Putting the stub kiosk folder first on PATH makes its commands win. They write
            // kiosk_stub.log.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "kiosk") + ":" + Environment.GetEnvironmentVariable("PATH"));

            Call("Run");

            Assert.Equal("sub/app.txt", File.ReadAllText(Path.Combine(work, "kiosk", "sub", "app.txt")));
            Assert.False(File.Exists(Path.Combine(work, "kiosk", "setting.ini")));
            Assert.False(File.Exists(Path.Combine(work, "escaped.txt")));
            Assert.DoesNotContain("FTP下載成功 : missing.zip", Log());
            Assert.False(File.Exists(Path.Combine(work, "fileTemp", "a", "b", "c", "file.zip")));
            string[] record = File.ReadAllLines(Path.Combine(work, "record.txt"));
            Assert.Contains("updatejob JobID=1&JobDetailID=11&FileName=a/b/c/file.zip&Status=1", record);
            Assert.Contains("updatejob JobID=2&JobDetailID=21&FileName=a/b/c/missing.zip&Status=0", record);
            Assert.Contains("updatejob JobID=3&JobDetailID=31&FileName=a/b/d/slip.zip&Status=0", record);
            Assert.Contains("updatejob JobID=4&JobDetailID=41&FileName=a/b/e/blocked.zip&Status=0", record);
            Assert.Contains("kiosk_monitor kioskType=KIOSK kioskID=K001", record);
            string kioskRecord = Path.Combine(work, "kiosk_stub.log");
            // The kiosk stub may still be writing after Run returns, so this waits up to 5 seconds
            // (50 × 100 ms) for both lines.
            for (int i = 0; i < 50 && File.ReadAllLines(kioskRecord).Length < 2; i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "stopped", "started" }, File.ReadAllLines(kioskRecord));
        }

        [Fact]
        public void WithoutServiceSetupTheCycleLogsItAndAsksTheServerNothing()
        {
            // The fresh working folder has no ServiceSetup.xml.
            Call("Run");

            Assert.Contains("參數檔 ServiceSetup.xml 不存在", Log());
            Assert.DoesNotContain("KMS Client Send Message", Log());
            Assert.DoesNotContain("kioskMonitor", Log());
        }

        [Fact]
        public void DeleteLogRemovesLogFoldersOlderThanKeepLogDay()
        {
            string old = Directory.CreateDirectory(Path.Combine(work, "LOG", "20200101")).FullName;
            string recent = Directory.CreateDirectory(Path.Combine(work, "LOG", "20200202")).FullName;
            // Ages of 31 and 29 days sit on either side of the keep period this test expects.
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            Directory.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));

            Call("DeleteLog");

            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }

        [Fact]
        public void UnZipFilesReturnsFalseForAFileThatIsNotAZip()
        {
            File.WriteAllText(Path.Combine(work, "file.zip"), "not a zip");

            Assert.False(form.UnZipFiles(Path.Combine(work, "file.zip"), Path.Combine(work, "UNZIP")));
        }
    }
}
