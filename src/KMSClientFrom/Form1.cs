using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using WindowsFormsApplication1.com;
using System.IO;
using WindowsFormsApplication1;
using System.Configuration;
using Newtonsoft.Json;
using Starksoft.Net.Ftp;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System.Net;

namespace WindowsFormsApplication1
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// These hold defaults until getXmlData fills them. They are static, so values from the
        /// last good read remain for later timer runs.
        /// </summary>
        private static string ftpIP = "";
        private static string ftpPort = "4001";
        private static string ftpUser = "";
        private static string ftpPwd = "";
        private static string tempPath = "";
        private static string serverPath = "";
        private static string kioskPath = "";
        private static string kioskkillProgram = "";
        private static string kioskstartProgram = "";

        private static string getJobURL = "";
        private static string updateJobURL = "";
        private static string kioskRegister = "";

        private static string kioskType = "";
        private static string kioskID = "";
        private static string kiosk_Monitor = "";

        private static bool isPassive = true;

        /// <summary>
        /// This is the number of days a dated log folder is kept. A missing setting converts to 0,
        /// and then any folder at least one whole day old is removed.
        /// </summary>
        private int KeepLogDay = Convert.ToInt32(ConfigurationManager.AppSettings["KeepLogDay"]);

        /// <summary>
        /// Fires once, 3 seconds after load, to hide the form into the tray. Its handler disables
        /// it after the first tick.
        /// </summary>
        private System.Timers.Timer iCONMinTimer = new System.Timers.Timer(3000);
        private System.Timers.Timer KMSTimer = new System.Timers.Timer();

        public Form1()
        {
            InitializeComponent();
            // Neither timer has a SynchronizingObject, so both handlers run on thread-pool
            // threads, not the UI thread.
            this.iCONMinTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.iCONMinTimerEvent);
            this.KMSTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.KMSTimer_Elapsed);
        }

        private delegate void thisUICallBack();
        /// <summary>
        /// Timer callbacks arrive off the UI thread, so this re-invokes itself on the UI thread
        /// before touching the form.
        /// </summary>
        private void thisUI()
        {
            if (this.InvokeRequired)
            {
                thisUICallBack tuc = new thisUICallBack(thisUI);
                this.Invoke(tuc);
            }
            else
            {
                notifyIcon.Visible = true;
                this.ShowInTaskbar = false;
                this.Hide();
            }
        }

        /// <summary>
        /// Stopping first stops a long Run from overlapping the next tick. The restart in finally
        /// makes the interval count from the end of each run.
        /// </summary>
        private void KMSTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                KMSTimer.Stop();
                Run();
            }
            catch (Exception exx)
            {
                Console.WriteLine(exx.Message);
            }
            finally
            {
                KMSTimer.Start();
            }
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                // JobInterval is in seconds, so 60 gives 60000 ms. A missing or zero value makes
                // the Interval setter throw. Then neither timer starts and only the message box
                // shows.
                KMSTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["JobInterval"]) * 1000;
                KMSTimer.Start();
                iCONMinTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// This is one poll cycle. It reads settings and reports to the monitor. If jobs exist, it
        /// stops the kiosk, applies and reports each package, then restarts the kiosk. Log cleanup
        /// runs on every cycle.
        /// </summary>
        private void Run()
        {
            Utility.writeLog("=== KMS Client START ===", "LOG");
            if (getXmlData())
            {
                kioskMonitor();
                // Any request failure returns an empty string, so it is handled the same as having
                // no jobs.
                string Recvstr = queryJobServer("");
                if(Recvstr.Length > 0)
                {
                    List<JobClass> jc = JsonConvert.DeserializeObject<List<JobClass>>(Recvstr);
                    if (jc.Count > 0)
                    {
                        Utility.writeLog("有資料下載 : " + Convert.ToString(jc.Count) + "筆", "LOG");
                        try
                        {
                            // If the kill program cannot be launched, no job is applied or
                            // reported. The finally block still runs startProcess.
                            if (killProcess())
                            {
                                Utility.writeLog("執行 : Kill Kiosk Process OK ", "LOG");
                                for (int i = 0; i <= jc.Count - 1; i++)
                                {
                                    bool exeStatus = false;
                                    // FileName needs at least four '/'-separated parts. For
                                    // example, "a/b/c/pkg.zip" is saved as tempPath +
                                    // "a\b\c\pkg.zip" from FTP folder "a/b/c/". Fewer parts throw,
                                    // which skips every remaining job. Parts after the fourth are
                                    // ignored.
                                    string[] fArray = jc[i].FileName.Split('/');
                                    string localPath = tempPath + fArray[0] + "\\" + fArray[1] + "\\" + fArray[2] + "\\" + fArray[3];
                                    string localFolder = tempPath + fArray[0] + "\\" + fArray[1] + "\\" + fArray[2] + "\\";
                                    string ftpPath = fArray[0] + "/" + fArray[1] + "/" + fArray[2] + "/";

                                    if (!Directory.Exists(localFolder))
                                    {
                                        Directory.CreateDirectory(localFolder);
                                    }
                                    // UNZIP sits inside localFolder, so the cleanup below also
                                    // removes the extracted files.
                                    string targetDir = Path.GetDirectoryName(localPath) + "\\UNZIP";
                                    if (FTP_ExecuteGetFileList(localFolder, ftpPath, fArray[3]))
                                    {
                                        Utility.writeLog("FTP下載成功 : " + fArray[3], "LOG");
                                        // 解壓縮
                                        if (UnZipFiles(localPath, targetDir))
                                        {
                                            Utility.writeLog("解壓縮成功 : " + fArray[3], "LOG");
                                            // 將下載檔照檔案結構置換複製至目的路徑
                                            exeStatus = CopyFiles(targetDir, kioskPath);
                                            // 刪除ftp下載檔
                                            try
                                            {
                                                // Cleanup runs only after a successful unzip. A
                                                // failed download or unzip leaves its files in
                                                // localFolder. Cleanup errors do not change
                                                // exeStatus.
                                                DirectoryInfo dirInfo = new DirectoryInfo(localFolder);
                                                foreach (FileInfo file in dirInfo.GetFiles())
                                                {
                                                    file.Delete();
                                                }
                                                foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
                                                {
                                                    subDir.Delete(true);  //true means delete sub directory and its files
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Utility.writeLog("刪檔錯誤 : " + ex.Message, "LOG");
                                            }
                                        }
                                    }
                                    // Each job reached here is reported. The status is false if
                                    // the download, unzip or copy failed.
                                    updateJobServer(jc[i], exeStatus);
                                }
                            }
                        }
                        catch (Exception exx)
                        {
                            Utility.writeLog("FTP UNZIP Exception : " + exx.Message, "LOG");
                        }
                        finally
                        {
                            // The kiosk is restarted even when a job failed or the loop threw.
                            startProcess();
                            Utility.writeLog("執行啟動 KIOSK OK ", "LOG");
                        }
                    }
                }
            }
            Utility.writeLog("--- KMS Client E N D ---", "LOG");
            DeleteLog();
        }
        /// <summary>
        /// Removes dated folders under LOG, relative to the current directory just as
        /// Utility.writeLog uses, once their last write is older than KeepLogDay.
        /// </summary>
        private void DeleteLog()
        {
            try
            {
                string curPath = System.Environment.CurrentDirectory;
                string LogPath = curPath + "\\" + "LOG\\";
                string[] directories = Directory.GetDirectories(LogPath);
                foreach (string s in directories)
                {
                    if (Directory.Exists(s))
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(s);
                        TimeSpan logAge = DateTime.Now.Subtract(dirInfo.LastWriteTime);
                        // Days counts whole days only. With KeepLogDay 7, a folder last written 7
                        // days and 23 hours ago is kept.
                        if (logAge.Days > KeepLogDay)
                        {
                            dirInfo.Delete(true);
                        }
                    }
                }
            }
            catch (Exception exx)
            {
                Utility.writeLog("DeleteLog Exception : " + exx.Message, "LOG");
            }
        }
        public void iCONMinTimerEvent(Object sender, System.Timers.ElapsedEventArgs arg)
        {
            this.iCONMinTimer.Enabled = false;
            thisUI();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.notifyIcon.Visible = true;
            this.ShowInTaskbar = false;
            this.Hide();
        }

        /// <summary>
        /// Restores the form from the tray and hides the tray icon.
        /// </summary>
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            if (!ShowInTaskbar || notifyIcon.Visible == true)
            {
                notifyIcon.Visible = false;
                ShowInTaskbar = true;
                this.Show();
                this.Activate();
            }
        }

        /// <summary>
        /// Reads the first KMS_INFO row of ServiceSetup.xml in the current directory. It returns
        /// false when the file, any column or the registry value is missing, and Run then skips
        /// that cycle. Fields read before a failure keep their new values.
        /// </summary>
        private bool getXmlData()
        {
            bool exeStatus = false;
            try
            {
                string curPath = System.Environment.CurrentDirectory;
                string xmlFile = curPath + "\\ServiceSetup.xml";
                if (!File.Exists(xmlFile))
                {
                    Utility.writeLog("參數檔 ServiceSetup.xml 不存在 , 無法讀取相關設定資料 , 作業將以預設參數處理 !", "LOG");
                }
                else
                {
                    System.Data.DataSet ds = new System.Data.DataSet();
                    ds.ReadXml(xmlFile);

                    ftpIP = (string)ds.Tables["KMS_INFO"].Rows[0]["ftp_ip"];
                    ftpPort = (string)ds.Tables["KMS_INFO"].Rows[0]["ftp_port"];
                    ftpUser = (string)ds.Tables["KMS_INFO"].Rows[0]["ftp_userid"];
                    ftpPwd = (string)ds.Tables["KMS_INFO"].Rows[0]["ftp_userpwd"];
                    serverPath = (string)ds.Tables["KMS_INFO"].Rows[0]["server_path"];
                    // The temp folder always comes from the current directory, never from the XML.
                    tempPath = System.Environment.CurrentDirectory + "\\" + "fileTemp\\";
                    kioskPath = (string)ds.Tables["KMS_INFO"].Rows[0]["kiosk_path"];
                    kioskkillProgram = (string)ds.Tables["KMS_INFO"].Rows[0]["kiosk_kill"];
                    kioskstartProgram = (string)ds.Tables["KMS_INFO"].Rows[0]["kiosk_start"];
                    getJobURL = (string)ds.Tables["KMS_INFO"].Rows[0]["getjob"];
                    updateJobURL = (string)ds.Tables["KMS_INFO"].Rows[0]["updatejob"];

                    // CreateSubKey opens the key or creates it. If kioskId is absent, GetValue
                    // returns null, ToString throws, and the whole read fails.
                    RegistryKey masterKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\KioskPlafotm");
                    kioskRegister = masterKey.GetValue("kioskId").ToString();

                    kioskType = (string)ds.Tables["KMS_INFO"].Rows[0]["kiosk_type"];
                    kioskID = (string)ds.Tables["KMS_INFO"].Rows[0]["kiosk_id"];
                    kiosk_Monitor = (string)ds.Tables["KMS_INFO"].Rows[0]["kiosk_monitor"];
                    exeStatus = true;
                }
            }
            catch (Exception exx)
            {
                Utility.writeLog("getXmlData Exception : " + exx.Message, "LOG");
            }
            return exeStatus;
        }

        public string queryJobServer(String jsonString)
        {
            String result = "";
            try
            {
                Utility.writeLog("KMS Client Send Message Start", "LOG");
                // The job server gets the registry kioskId, not kiosk_id from the XML.
                String url = getJobURL + "?KioskID=" + kioskRegister;

                // ASCII encoding turns any non-ASCII character into '?'. Run passes an empty
                // string, so the body is empty.
                Byte[] requestBytes = (new System.Text.ASCIIEncoding()).GetBytes(jsonString);
                System.Text.Encoding recvcode = Encoding.GetEncoding("UTF-8");
                System.Net.HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = requestBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }
                //取得回應
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), recvcode))
                    {
                        result = streamReader.ReadToEnd();
                        Utility.writeLog("KMS Server Response : " + result, "LOG");
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.writeLog("KMS Client Send Message Exception : " + ex.Message, "LOG");
            }
            finally
            {
                Utility.writeLog("KMS Client Send Message Finish!", "LOG");
            }

            return result;
        }

        public string updateJobServer(JobClass job, bool exeStatus)
        {
            string result = "";
            try
            {
                // The server receives "1" for an applied package and "0" for a failure.
                string sStatus = (exeStatus) ? "1" : "0";
                Utility.writeLog("KMS Client Send Message Start", "LOG");
                String url = updateJobURL + "?JobID=" + job.JobID + "&JobDetailID=" + job.JobDetailID + "&FileName=" + job.FileName + "&Status=" + sStatus;
                Byte[] requestBytes = System.Text.Encoding.ASCII.GetBytes("");
                System.Text.Encoding recvcode = Encoding.GetEncoding("UTF-8");
                System.Net.HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = requestBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }
                //取得回應
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), recvcode))
                    {
                        result = streamReader.ReadToEnd();
                        Utility.writeLog("KMS Server Response : " + result, "LOG");
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.writeLog("KMS Client Send Message Exception : " + ex.Message, "LOG");
            }
            finally
            {
                Utility.writeLog("KMS Client Send Message Finish!", "LOG");
            }

            return result;
        }

        /// <summary>
        /// Downloads one file in binary mode to localPath + fileItem and returns true only after a
        /// complete transfer. FileMode.Create truncates the local file on each attempt, so a retry
        /// never appends to a partial copy.
        /// </summary>
        private bool FTP_ExecuteGetFileList(string localPath, string ftpPath, string fileItem)
        {
            bool result = false;
            FtpClient ftpClient = new FtpClient(ftpIP, Convert.ToInt32(ftpPort), FtpSecurityProtocol.None);
            try
            {
                ftpClient.DataTransferMode = TransferMode.Passive;
                ftpClient.Open(ftpUser, ftpPwd);
                ftpClient.Quote("TYPE I");
                ftpClient.FileTransferType = TransferType.Binary;
                if (isPassive)
                    ftpClient.DataTransferMode = TransferMode.Passive;
                if (!ftpClient.IsConnected)
                {
                    ftpClient.Reopen();
                }
                ftpClient.ChangeDirectoryMultiPath(ftpPath);
                int intTryTime = 1;
                FileStream fs = null;
                string strLocalFile = localPath + fileItem;
                while (true)
                {
                    try
                    {
                        Utility.writeLog("Download File : " + strLocalFile + " [" + intTryTime.ToString() + "] \r\n", "LOG");
                        fs = new FileStream(strLocalFile, FileMode.Create);
                        ftpClient.GetFile(fileItem, Stream.Synchronized(fs), false);
                        fs.Close();
                        System.Threading.Thread.Sleep(30);
                        result = true;
                        break;
                    }
                    catch (Exception fex)
                    {
                        fs.Close();
                        Utility.writeLog("FTP INSIDE Exception = " + strLocalFile + " " + fex.Message + "\r\n", "LOG");
                        intTryTime++;
                        // The count starts at 1 and grows after each failure, so at most 3
                        // attempts are made.
                        if (intTryTime > 3)
                        {
                            break;
                        }
                        continue;
                    }
                }
                ftpClient.Close();
            }
            catch (Exception exx)
            {
                ftpClient.Close();
                Utility.writeLog("FTP FTP_ExecuteGetFileList Exception = " + exx.Message + "\r\n", "LOG");
            }
            finally
            {
                // Earlier paths may already have closed the client, so it is closed here only if
                // still connected.
                if (ftpClient.IsConnected)
                    ftpClient.Close();
            }
            return result;
        }
        /// <summary>
        /// Posts kioskType and kioskID as JSON to the kiosk_monitor URL. The response is read and
        /// discarded, and a failure is only logged without stopping Run.
        /// </summary>
        private void kioskMonitor()
        {
            try
            {
                string parm = "{";
                parm += "\"tokenKey\" : \"<TOKEN_KEY>\",";
                parm += "\"kioskType\" : \"" + kioskType + "\",";
                parm += "\"kioskID\" : \"" + kioskID + "\"";
                parm += "}";

                string url = kiosk_Monitor;
                byte[] requestBytes = System.Text.Encoding.ASCII.GetBytes(parm);
                System.Text.Encoding recvcode = Encoding.GetEncoding("UTF-8");
                System.Net.HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = requestBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }
                //取得回應
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), recvcode))
                    {
                        streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.writeLog("kioskMonitor Exception : " + ex.Message, "LOG");
            }
        }


        /// <summary>
        /// Launches the kiosk_kill program from its own folder. It returns true once that program
        /// starts, not when it ends. The 5-second sleep in finally allows time before files are
        /// overwritten, and it runs even if the launch failed.
        /// </summary>
        private bool killProcess()
        {
            bool result = false;
            try
            {
                Process KioskProc = new Process();
                KioskProc.StartInfo.WorkingDirectory = Path.GetDirectoryName(kioskkillProgram);
                KioskProc.StartInfo.FileName = Path.GetFileName(kioskkillProgram);
                KioskProc.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                KioskProc.Start();
                result = true;
            }
            catch (Exception exx)
            {
                Utility.writeLog("killProcess Exception : " + exx.Message, "LOG");
            }
            finally
            {
                System.Threading.Thread.Sleep(5000);
            }
            return result;
        }
        /// <summary>
        /// Launches the kiosk_start program from its own folder, without waiting for it.
        /// </summary>
        private bool startProcess()
        {
            bool result = false;
            try
            {
                Process KioskProc = new Process();
                KioskProc.StartInfo.WorkingDirectory = Path.GetDirectoryName(kioskstartProgram);
                KioskProc.StartInfo.FileName = Path.GetFileName(kioskstartProgram);
                KioskProc.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                KioskProc.Start();
                result = true;
            }
            catch (Exception exx)
            {
                Utility.writeLog("startProcess Exception : " + exx.Message, "LOG");
            }
            return result;
        }
        /// <summary>
        /// Extracts entries into outputFolder and keeps their relative paths. Any entry whose name
        /// contains ".ini" is never extracted, so CopyFiles never replaces such a file. The first
        /// error stops extraction and returns false, and files already written stay.
        /// </summary>
        public bool UnZipFiles(string zipPathAndFile, string outputFolder, String password = "")
        {
            bool result = true;
            try
            {
                string targetDir = outputFolder;
                if (targetDir != "")
                {
                    Directory.CreateDirectory(targetDir);
                }

                ZipInputStream s = new ZipInputStream(File.OpenRead(zipPathAndFile));
                if (password != null && password != String.Empty)
                    s.Password = password;
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string entryFileName = Path.GetFileName(theEntry.Name);
                    // Directory entries have an empty file name and are skipped. Their folders are
                    // created when a file inside them is written.
                    if (entryFileName != String.Empty)
                    {
                        if (theEntry.Name.IndexOf(".ini") < 0)
                        {
                            string fileName = targetDir + "\\" + theEntry.Name;
                            // This drops a space right after a separator. For example, "out\
                            // cfg\a.txt" becomes "out\cfg\a.txt".
                            fileName = fileName.Replace("\\ ", "\\");
                            // Rejects entries that resolve outside targetDir, such as "..\x.dll".
                            // The trailing separator stops a sibling folder like "UNZIP2" from
                            // passing the prefix test.
                            if (!Path.GetFullPath(fileName).StartsWith(Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar))
                                throw new IOException("Entry is outside the target folder : " + theEntry.Name);
                            string fileDirectory = Path.GetDirectoryName(fileName);

                            if (!Directory.Exists(fileDirectory))
                                Directory.CreateDirectory(fileDirectory);

                            FileStream streamWriter = File.Create(fileName);
                            int size = 4096;
                            byte[] data = new byte[4096];
                            while (true)
                            {
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            streamWriter.Close();
                        }
                    }
                }
                s.Close();
            }
            catch (Exception exx)
            {
                result = false;
                Utility.writeLog("UnZipFiles Exception : " + exx.Message, "LOG");
            }
            return result;
        }

        /// <summary>
        /// Copies sourceDir into targetDir recursively and overwrites files with the same name.
        /// Files found only in the target are left. It returns false if any level failed.
        /// </summary>
        public bool CopyFiles(string sourceDir, string targetDir)
        {
            bool result = true;
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    System.IO.Directory.CreateDirectory(targetDir);
                }

                foreach (string file in System.IO.Directory.GetFiles(sourceDir))
                    System.IO.File.Copy(file, System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(file)), true);

                foreach (string subDir in System.IO.Directory.GetDirectories(sourceDir))
                    result = CopyFiles(subDir, System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(subDir))) && result;
            }
            catch (Exception exx)
            {
                result = false;
                Utility.writeLog("CopyFiles Exception : " + exx.Message, "LOG");
            }
            return result;
        }
    }
}
