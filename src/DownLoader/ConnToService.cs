using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Loader.Common.DownLoader;

namespace DownLoader
{
    public static class ConnToService
    {
        /// <summary>
        /// Posts dataPairs to url; result is the reply as UTF-8 text. False on any failure, with
        /// the reason in strerr.
        /// </summary>
        public static bool Send_Message(string url, NameValueCollection dataPairs, out string result, out string strerr)
        {
            result = string.Empty;
            strerr = string.Empty;
            try
            {
                using (WebClientEx client = new WebClientEx())
                {
                    result = Encoding.UTF8.GetString(client.UploadValues(url, "POST", dataPairs));
                }
                return true;
            }
            catch (Exception ex)
            {
                strerr = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the file at url into the folder path under the last segment of its path, with
        /// fileType appended when the name lacks it. A file already there counts as saved. The
        /// download goes to tempPath first and moves into path once complete; isAgain drops the
        /// leftover of a failed try first.
        /// </summary>
        public static bool GetFileByURL(string url, string path, string tempPath, string fileType, bool isAgain)
        {
            try
            {
                string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
                if (!fileName.EndsWith(fileType, StringComparison.OrdinalIgnoreCase))
                {
                    fileName += fileType;
                }
                string filePath = Path.Combine(path, fileName);
                if (File.Exists(filePath))
                {
                    return true;
                }

                Directory.CreateDirectory(tempPath);
                string tempFile = Path.Combine(tempPath, fileName);
                if (isAgain && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                using (WebClientEx client = new WebClientEx())
                {
                    client.DownloadFile(url, tempFile);
                }
                File.Move(tempFile, filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
