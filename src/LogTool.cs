/*
 * Appends timestamped entries, with optional exception details, to a daily text file in a Log
 * folder under the current working directory. Each call builds the path, creates the folder if
 * missing, and opens the file in append mode. Errors inside the method are caught and ignored.
 */
using System;
using System.IO;

namespace MobilePhoneSpeaker
{
    class LogTool
    {
        /// <summary>
        /// 功能说明:把异常信息写入文本文档
        /// </summary>
        public static void WriteLog(string ExtraMsg, Exception e)
        {
            try
            {
                // The path is joined with a backslash, so it follows Windows path conventions.
                string sPath = System.Environment.CurrentDirectory + @"\Log";
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }
                // Entries from the same calendar day go into one file named yyyyMMdd.log.
                string LogFileName = Path.Combine(sPath, string.Format("{0}.log", DateTime.Now.Date.ToString("yyyyMMdd")));


                //类ThreadAbortException异常不应该被写到日志中
                //在写日志的时候, 如果遇到类ThreadAbortException异常直接返回, 不用写日志
                if (e is System.Threading.ThreadAbortException)
                    return;

                string curTime;
                // With a null exception, only the timestamp and extra message are written.
                if (e != null)
                {
                    curTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   " + e.Message;
                    string msg = string.Format("类型:{0}\r\n堆栈:{1})", e.GetType().Name, e.StackTrace);
                    // Append mode keeps earlier entries from the same day.
                    using (StreamWriter writer = new StreamWriter(LogFileName, true))
                    {
                        writer.WriteLine(curTime);
                        writer.WriteLine(ExtraMsg);
                        writer.WriteLine(msg);
                        // The blank line separates one entry from the next.
                        writer.WriteLine();
                        writer.Close();
                    }
                }
                else
                {
                    curTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    using (StreamWriter writer = new StreamWriter(LogFileName, true))
                    {
                        writer.WriteLine(curTime);
                        writer.WriteLine(ExtraMsg);
                        writer.WriteLine();
                        writer.Close();
                    }
                }
            }
            catch
            {

            }
        }
    }
}
