using System;
using System.IO;
using System.Text;

namespace WindowsFormsApplication1.com
{
    class Utility
    {
        /// <summary>
        /// 寫log檔
        /// </summary>
        /// <param name="LogStr">寫入内容</param>
        public static void writeLog(string LogStr, string logType = "LOG")
        {
            // Writes to LOG\yyyyMMdd\yyyyMMdd_<logType>.TXT under the current directory. The file
            // is opened and closed on each call. Every failure is swallowed, so logging never
            // throws to callers.
            try
            {
                //設定檔案路徑
                string curPath = System.Environment.CurrentDirectory;

                //設定寫檔時間
                string curTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                //補齊log檔内容
                LogStr = curTime + " " + LogStr;

                StreamWriter sw = null;
                //設定路徑(自訂義路徑 \Log\年月日)
                string LogPath = curPath + "\\" + "LOG\\" + System.DateTime.Now.ToString("yyyyMMdd") + "\\";

                string LogFile = LogPath + System.DateTime.Now.ToString("yyyyMMdd") + "_" + logType + ".TXT";

                try
                {
                    if (!Directory.Exists(LogPath))
                    {
                        Directory.CreateDirectory(LogPath);
                    }
                    //檔案不存則建立檔案
                    if (!File.Exists(LogFile))
                    {
                        sw = File.CreateText(LogFile);
                        sw.WriteLine(LogStr);
                    }
                    else
                    {
                        //將字靜寫入檔案中
                        sw = new StreamWriter(LogFile, true);
                        sw.WriteLine(LogStr);
                    }
                }
                catch
                {
                }
                finally
                {
                    if (sw != null)
                    {
                        //關閉StreamWriter物件
                        sw.Close();
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the Base64 text of the UTF-8 bytes of sData. Any failure, including null input,
        /// is rethrown as a plain Exception with the original message appended.
        /// </summary>
        public static string Base64Encode(string sData)
        {
            try
            {
                byte[] encData_byte = new byte[sData.Length];
                encData_byte = System.Text.Encoding.UTF8.GetBytes(sData);
                string encodedData = Convert.ToBase64String(encData_byte);
                return encodedData;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in base64Encode" + ex.Message);
            }
        }
        /// <summary>
        /// Inverse of Base64Encode. Input that is not valid Base64 is rethrown as a plain Exception
        /// with the message appended.
        /// </summary>
        public static string Base64Decode(string sData)
        {
            try
            {
                var encoder = new UTF8Encoding();
                var utf8Decode = encoder.GetDecoder();
                byte[] todecode_byte = Convert.FromBase64String(sData);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                string result = new String(decoded_char);
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in base64Decode" + ex.Message);
            }
        }
    }

}
