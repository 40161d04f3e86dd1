/*
 * Writes timestamped entries to daily log files under Log in the startup directory, one file per
 * category and blog. The public methods drop blank messages and pass a subfolder and a category
 * name to WriteLog. WriteLog holds a static lock while it opens the file through InitLog, writes
 * the entry and closes the writer.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TumblrDownLoadImage
{
    public  class LogManager
    {
        /// <summary>
        /// Serializes every log write across threads, because the writer field below is shared.
        /// </summary>
        private static readonly object writeFile = new object();//信号量锁，控制线程文件写入锁
        /// <summary>
        /// Non-null only inside WriteLog's lock; its finally block disposes and clears it after
        /// every entry.
        /// </summary>
        private static StreamWriter streamWriter = null;

        /// <summary>
        /// 程序日志
        /// </summary>
        /// <param name="message"></param>
        public static void WriteMessage_ProgramLog(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Program messages go straight into Log, in a file named with an empty category,
                // _yyyy-MM-dd.log.
                WriteLog(message, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Mp4 地址
        /// </summary>
        /// <param name="message"></param>
        /// <param name="blogName"></param>
        public static void WriteMessage_MP4(string message, string blogName)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                WriteLog(message, blogName, "Mp4");
            }
        }

        /// <summary>
        /// 获取总数
        /// </summary>
        /// <param name="message"></param>
        /// <param name="blogName"></param>
        public static void WriteMessage_Total(string message, string blogName)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                WriteLog(message, blogName, "Total");
            }
        }

        /// <summary>
        /// 保存失败
        /// </summary>
        /// <param name="message"></param>
        /// <param name="blogName"></param>
        public static void WriteMessage_NG(string message,string blogName)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                WriteLog(message, blogName, "NG");
            }
        }

        /// <summary>
        /// 保存成功
        /// </summary>
        /// <param name="message"></param>
        /// <param name="blogName"></param>
        public static void WriteMessage_OK(string message,string blogName)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                WriteLog(message, blogName, "OK");
            }
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="str_log">写入内容</param>
        /// <param name="path">目录</param>
        private static void WriteLog(string str_log, string path, string stuts)
        {
            lock (writeFile)
            {
                try
                {
                    String base_path = Path.Combine(Application.StartupPath, @"Log");
                    String dirpaht = Path.Combine(base_path, path);
                    DateTime now = DateTime.Now;              

                    if (!Directory.Exists(dirpaht))
                    {
                        Directory.CreateDirectory(dirpaht);
                    }
                    // Example: blog abc with category OK gives Log\abc\OK_yyyy-MM-dd.log for the
                    // current date.
                    dirpaht = dirpaht + string.Format(@"\{1}_{0}.log", now.ToString("yyyy-MM-dd"), stuts);

                    // Always null at this point because finally clears it, so the file is opened
                    // again on every call.
                    if (streamWriter == null)
                    {
                        InitLog(dirpaht);
                    }
                    // Each entry is a separator line, a timestamp, the message and a blank line.
                    streamWriter.WriteLine("***********************************************************************");
                    streamWriter.WriteLine(now.ToString("[yyyy-MM-dd HH:mm:ss]"));
                    if (!string.IsNullOrWhiteSpace(str_log))
                    {
                        streamWriter.WriteLine(str_log);
                    }
                    streamWriter.WriteLine();

                }
                finally
                {
                    // The file is closed after each entry even if a write throws; the exception
                    // still reaches the caller, since nothing catches it.
                    if (streamWriter != null)
                    {
                        streamWriter.Flush();
                        streamWriter.Dispose();
                        streamWriter = null;
                    }
                }
            }
        }


        private static void InitLog(string filPath)
        {
            // Creates a new file for the first entry of a category and day, and appends to it
            // afterwards.
            if (!File.Exists(filPath))
            {
                streamWriter = File.CreateText(filPath);
            }
            else
            {
                streamWriter = File.AppendText(filPath);
            }
        }

    }
}
