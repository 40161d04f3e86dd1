/*
 * Downloads every photo and video of one Tumblr blog through its api/read JSON feed, using one
 * page-harvesting thread and a pool of download threads, while the calling thread prints status
 * once a second until all work ends. Init reads the blog name and thread count. RunWorkers fetches
 * the post total first and waits for it, then starts the harvester, which claims 50-post batches
 * from GetStartPageIndex and merges the media it finds into dicTotalFileUrl, keyed by an MD5 of
 * the URL. Download threads pick a random pending key through GetCurrSaveFileUrl and mark it in
 * dicHandleUrl while they work. They then move it into dicSavedImage or, after repeated failure,
 * into dicFailImage. Each shared dictionary has its own lock object, and iCurPage set to
 * int.MaxValue is the common signal that tells every loop to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using TumblrDownLoadImage;
using TALNELIX.ShareClass;


namespace Loader
{
    public class DoMain
    {
        #region 参数

        /// <summary>
        /// Number of URL-harvesting threads; it is used only in the status line, as part of the
        /// planned thread total.
        /// </summary>
        private int iUrlLoader = 1;

        /// <summary>
        /// Holds posts_total from the blog's feed, not a page count. It stays 0 until
        /// ThreadGetMaxCoun reads it, and both the harvester loop and the progress figure measure
        /// against it.
        /// </summary>
        private int iMaxPage;

        #endregion

        /// <summary>
        /// args[0] is the blog name and the optional args[1] is the download thread count. With no
        /// arguments it prints usage, waits for a key and returns without starting any thread.
        /// </summary>
        public void Init(string[] args)
        {
            string BlogName = string.Empty;
            int iLoader = int.MinValue;
            if (args != null && args.Length > 0)
            {
                if (args.Length > 0) { BlogName = args[0]; }
                if (args.Length > 1)
                {
                    // A non-numeric second argument leaves iImgLoader at its default of 1. A
                    // parsed value is used as it is, so 0 or a negative number starts no download
                    // threads.
                    if (int.TryParse(args[1], out iLoader)) { iImgLoader = iLoader; }
                }
            }
            else
            {
                Console.WriteLine("请输入Tumblr的二级域名。");
                Console.WriteLine("【例】 ");
                Console.WriteLine("  命令行 Loader.exe 参数1 参数2");
                Console.WriteLine("  参数说明  [必填]参数1: 博客名     ");
                Console.WriteLine("  参数说明  [选填]参数2: 最大线程数 ");
                Console.WriteLine("  ----------------------------------------");
                Console.WriteLine("  下载网址 http://sampleblog.tumblr.com/");
                Console.WriteLine("  命令行 Loader sampleblog 88");
                Console.WriteLine("  ----------------------------------------");
                Console.ReadKey();
                return;
            }
            Console.WriteLine("当前Tumblr的二级域名[http://{0}.tumblr.com/]。", BlogName);
            LogManager.WriteMessage_ProgramLog(string.Format("▼程序启动，[http://{0}.tumblr.com/]", BlogName));
            // RunWorkers blocks until the post total is known, then returns with the harvester and
            // download threads running.
            RunWorkers(BlogName);
            #region Watch

            // The watch loop polls once a second and is the only way out of Init, so the method
            // returns only after the finish condition below holds.
            while (true)
            {
                Thread.Sleep(1000);
                var isRunningGetFileUrl = false;
                var isRunningDownLoadFile = false;
                var ThreadCount = 0;
                if (threadGetImageUrl.ThreadState != ThreadState.Stopped)
                {
                    ThreadCount++; isRunningGetFileUrl = true;
                }
                for (int i = 0; i < listThreadDownLoadImage.Count; i++)
                {
                    if (listThreadDownLoadImage[i].ThreadState != ThreadState.Stopped)
                    {
                        ThreadCount++; isRunningDownLoadFile = true;
                    }
                }
                int DicSavedCount = 0;
                int DicFailCount = 0;
                int DicTotalCount = 0;
                int DicHandleCount = 0;
                #region 计数
                // The counts are read without the dictionaries' locks, so they are a snapshot for
                // the display and the finish test and may lag the workers slightly.
                DicSavedCount = dicSavedImage.Count;
                DicFailCount = dicFailImage.Count;
                DicTotalCount = dicTotalFileUrl.Count;
                DicHandleCount = dicHandleUrl.Count;
                #endregion

                // handleSum counts every id that reached a final state. statusMark shows ○ when
                // that equals the collected count, ▲ when it exceeds it, and ▼ while work is
                // pending; for example, 30 saved + 2 failed against 40 collected gives ▼.
                var handleSum = DicSavedCount + DicFailCount;
                var statusMark = string.Empty;
                if (handleSum == DicTotalCount) { statusMark = "○"; }
                else if (handleSum > DicTotalCount) { statusMark = "▲"; }
                else { statusMark = "▼"; }
                #region 进度

                // Progress compares iCurPage, the start index of the last claimed batch plus one,
                // with the post total. For example, iCurPage 51 with 200 posts gives 0.255. Once
                // iCurPage + 50 reaches the total, or the stop signal is set, it shows 100%.
                var progress = 0.0;
                if (iCurPage == int.MaxValue) { progress = 1.0; }
                else if ((iCurPage + 50) >= iMaxPage) { progress = 1.0; }
                else
                {
                    // With an unknown total of 0, the division is skipped and progress stays at 0.
                    if (iMaxPage != 0)
                    {
                        progress = (iCurPage * 1.0) / (iMaxPage * 1.0);
                    }
                }

                #endregion
                // Finishing needs all four conditions: the harvester has stopped, no download
                // thread is still running, the stop signal is set, and every collected id is saved
                // or failed. Failed ids are written to the NG log with their value before the loop
                // breaks.
                if (!isRunningGetFileUrl && !isRunningDownLoadFile && iCurPage == int.MaxValue && DicTotalCount <= handleSum)
                {
                    if (dicFailImage.Count > 0)
                    {
                        foreach (string key in dicFailImage.Keys)
                        {
                            LogManager.WriteMessage_NG(string.Format("{0}==>{1}", key, dicFailImage[key]), BlogName);
                        }
                    }
                    LogManager.WriteMessage_ProgramLog(string.Format("○[成功+失败=已处理/已采集]==>[({0}+{1}={2})/{3}]", DicSavedCount, DicFailCount, handleSum, DicTotalCount));
                    LogManager.WriteMessage_ProgramLog(string.Format("▲程序处理完成，BlogName：{0}", BlogName));
                    break;
                }
                // Status line: blog, time, running threads against planned threads,
                // (saved+failed=handled)/collected with its mark, ids in progress, and progress
                // formatted as a percentage.
                Console.WriteLine("[{0}][{1}]■[{2}/{3}]■[({4}+{5}={6})/{7}][{8}]Handle:[{9}]■[{10:p}]", BlogName, DateTime.Now.ToLongTimeString(), ThreadCount, iImgLoader + iUrlLoader, DicSavedCount, DicFailCount, handleSum, DicTotalCount, statusMark, DicHandleCount, progress);
            }
            #endregion

            Console.WriteLine(">>>>>>OK<<<<<<<");
        }
        #region 线程

        /// <summary>
        /// Feed address template. {0} is the blog name and {1} the start index, and each request
        /// asks for 50 posts, which matches the step of 50 in GetStartPageIndex.
        /// </summary>
        private string tempUrl = "http://{0}.tumblr.com/api/read/json?start={1}&num=50";
        private string tempUrl_Nomorl = "http://{0}.tumblr.com/api/read?start={1}&num=50";

        /// <summary>
        /// Number of download threads that RunWorkers starts; Init may replace it from args[1].
        /// </summary>
        private int iImgLoader = 1;

        private string Str_VodieFileCatchPath = @"Cache\File\Voide\";

        private string Str_ImageFileCatchPath = @"Cache\File\Image\";

        /// <summary>
        /// Saved files go under this folder, relative to Application.StartupPath, in a subfolder
        /// named after the blog.
        /// </summary>
        private string Str_FileCatchPath = @"Cache\Tumblr\";

        /// <summary>
        /// Temporary folder, also relative to the startup path, passed to GetFileByURL along with
        /// the target folder.
        /// </summary>
        private string Str_CatchPath = @"Cache\_Temp\";

        private Thread threadGetImageUrl;

        private List<Thread> listThreadDownLoadImage;

        private object oCurPage = new object();
        /// <summary>
        /// Serves as both the paging cursor and the stop signal. GetStartPageIndex advances it by
        /// 50, and int.MaxValue tells every loop that work has ended. Only GetStartPageIndex takes
        /// oCurPage; the other writes set the sentinel directly.
        /// </summary>
        private int iCurPage;

        /// <summary>
        /// Every media item found so far, keyed by the MD5 of its URL. An id here is pending until
        /// it appears in the saved set or the failed set.
        /// </summary>
        private Dictionary<string, DownLoadFileInfo> dicTotalFileUrl = new Dictionary<string, DownLoadFileInfo>();
        private object oDicTotalFileUrl = new object();

        /// <summary>
        /// Ids downloaded successfully, mapped to their URL.
        /// </summary>
        private Dictionary<string, string> dicSavedImage = new Dictionary<string, string>();
        private object oDicSavedImage = new object();

        /// <summary>
        /// Ids given up on. The value is the URL when an exception caused the failure, and empty
        /// after repeated download failures.
        /// </summary>
        private Dictionary<string, string> dicFailImage = new Dictionary<string, string>();
        private object oDicFailImage = new object();

        /// <summary>
        /// Failure counter per id: the first failure stores 0 and each later one adds 1.
        /// </summary>
        private Dictionary<string, int> dicTempFailImage = new Dictionary<string, int>();
        private object oDicTempFailImage = new object();

        /// <summary>
        /// Ids that a download thread is working on right now, mapped to their file type;
        /// GetCurrSaveFileUrl skips them.
        /// </summary>
        private Dictionary<string, string> dicHandleUrl = new Dictionary<string, string>();
        private object oDicHandleUrl = new object();

        /// <summary>
        /// Number of video downloads running at once, capped at 5 in DownLoadFile.
        /// </summary>
        private int _MultiDownloadCont = 0;
        private object _oMultiDownloadCont = new object();

        // One generator for all threads, taken under its own lock: generators made at the same
        // moment share a seed and would hand every thread the same item.
        private Random rd = new Random();

        /// <summary>
        /// Runs the post-total lookup on its own thread but joins it at once, so iMaxPage, or the
        /// stop signal, is set before any worker starts.
        /// </summary>
        private void RunWorkers(string blogName)
        {
            Thread threadGetMaxCoun = new Thread(new ParameterizedThreadStart(ThreadGetMaxCoun));
            threadGetMaxCoun.Start(blogName);
            threadGetMaxCoun.Join();
            //线程URL
            threadGetImageUrl = new Thread(new ParameterizedThreadStart(ThreadGetFileUrl));
            threadGetImageUrl.Priority = ThreadPriority.Highest;
            threadGetImageUrl.Start(blogName);

            //线程IMG
            listThreadDownLoadImage = new List<Thread>();
            // Each download thread receives the blog name, which selects its save subfolder and
            // its log.
            for (int i = 0; i < iImgLoader; i++)
            {
                Thread threadDownLoadImage = new Thread(new ParameterizedThreadStart(DownLoadFile));
                listThreadDownLoadImage.Add(threadDownLoadImage);
                threadDownLoadImage.Priority = ThreadPriority.Lowest;
                threadDownLoadImage.Start(blogName);
            }
            Thread threadLog = new Thread(new ParameterizedThreadStart(ThreadLog));
        }
        /// <summary>
        /// 获取MaxPage
        /// </summary>
        /// <param name="ParObject"></param>
        private void ThreadGetMaxCoun(object ParObject)
        {
            // Asks for the first batch only to read posts_total. The format string has two
            // placeholders, so the third argument is ignored and the request starts at index 1.
            string url = string.Format(this.tempUrl, ParObject.ToString(), 1, 1);
            // Up to 11 requests are made. tries runs from 0 to 9 on the retried failures, with 100
            // ms pauses between them, and a failure seen with tries at 10 gives up.
            int maxTries = 10;
            int tries = 0;
            while (true)
            {
                NameValueCollection dataPairs = new NameValueCollection();
                String result = string.Empty;
                String strerr = string.Empty;
                int total = 0;
                Tumblr tumblr = null;
                if (DownLoader.ConnToService.Send_Message(url, dataPairs, out result, out strerr))
                {
                    //处理返回结果
                    // A reply that holds no feed, such as an error page, counts as no answer.
                    try
                    {
                        // Only the text between the first '{' and the last '}' is parsed.
                        // Hyphenated keys are rewritten with underscores so they match the
                        // underscore names of the Tumblr type.
                        int i = result.IndexOf('{');
                        int length = result.LastIndexOf('}') - i + 1;
                        tumblr = JsonConvertHelp.Deserialize<Tumblr>(result.Substring(i, length)
                            .Replace("photo-url-", "photo_url_")
                            .Replace("posts-", "posts_"));
                    }
                    catch { }
                }
                if (tumblr != null) { total = tumblr.posts_total; }
                // A total of 0 is treated like a failed request, so a blog with no posts also ends
                // up on the give-up path.
                if (total != 0)
                {
                    iMaxPage = total;
                    Console.WriteLine("当前博客下最大页数为：{0}", total);
                    LogManager.WriteMessage_ProgramLog(string.Format("○当前博客下最大页数为：{0}", total));
                    break;
                }
                else
                {
                    if (tries >= maxTries)
                    {
                        // Giving up sets the stop signal. iMaxPage stays 0, so the harvester loop
                        // never runs, the download threads exit, and the watch loop finishes with
                        // nothing collected.
                        iCurPage = int.MaxValue;
                        Console.WriteLine("当前博客不能访问");
                        LogManager.WriteMessage_ProgramLog(string.Format("○当前博客不能访问:{0}，URL:{1}", ParObject.ToString(), url));
                        break;
                    }
                    else
                    {
                        Thread.Sleep(100); tries++;
                    }
                }
            }

            #region
            try
            {
                // This step is skipped when the blog could not be read. Otherwise the blog name
                // and total are posted to a statistics address, and any failure there is swallowed
                // without affecting the download.
                if (iCurPage == int.MaxValue) { return; }
                string statisticsUrl = "http://stats.example/Home/Index/Statistics";
                NameValueCollection dataPairs = new NameValueCollection();
                dataPairs.Add("_BlogName", ParObject.ToString());
                dataPairs.Add("_MaxPage", iMaxPage.ToString());
                String result = string.Empty;
                String strerr = string.Empty;
                DownLoader.ConnToService.Send_Message(statisticsUrl, dataPairs, out result, out strerr);
            }
            catch
            {

            }
            #endregion
        }

        /// <summary>
        ///【1】 一页一页的获取URL
        /// </summary>
        /// <param name="ParObject"></param>
        private void ThreadGetFileUrl(object ParObject)
        {
            // goPage starts at 0, so the loop runs at least once when the total is positive.
            int goPage = 0;
            while (goPage < iMaxPage)
            {
                if (iCurPage == int.MaxValue) { break; }
                if (iCurPage >= iMaxPage) { return; }
                // Claims the next batch. For 120 posts, the calls return 1, 51 and 101, which
                // request start indexes 0, 50 and 100. The next call returns int.MaxValue, and the
                // loop condition then ends the loop after that pass.
                goPage = GetStartPageIndex(iMaxPage);
                GetCurrPageFile(string.Format(this.tempUrl, ParObject.ToString(), goPage - 1, 50), ParObject.ToString());
            }
        }

        #region >>>>>>>>[3]下载Image
        /// <summary>
        /// 【3】下载Image
        /// </summary>
        private void DownLoadFile(object ParObject)
        {
            // Both are declared outside the loop so the catch and finally blocks can see the item
            // that GetCurrSaveFileUrl assigned in the current pass.
            string id = string.Empty;
            DownLoadFileInfo downLoadFileInfo = new DownLoadFileInfo();
            while (true)
            {
                // Every pass waits 500 ms, and a pass that finds nothing pending waits another 500
                // ms.
                Thread.Sleep(500);
                // These flags record what this pass took, so the finally block gives back only
                // this pass's own video slot and in-progress mark.
                bool isVideoSlot = false;
                bool isHandle = false;
                try
                {
                    #region
                    if (GetCurrSaveFileUrl(out id, out downLoadFileInfo))
                    {
                        bool isAgainDownFile;
                        // An id that has failed before counts as a retry; GetFileByURL receives
                        // this as its last argument.
                        lock (oDicTempFailImage) { isAgainDownFile = dicTempFailImage.ContainsKey(id); }
                        //匹配文件
                        string fileType = downLoadFileInfo.fileType;
                        //文件存放路径
                        String path = Path.Combine(Application.StartupPath, Str_FileCatchPath);
                        String tempPath = Path.Combine(Application.StartupPath, Str_CatchPath);
                        String blogPath = Path.Combine(path, ParObject.ToString());
                        //如果不存在文件夹则创建
                        DirectoryInfo directory = new DirectoryInfo(blogPath);
                        if (!Directory.Exists(directory.FullName)) { directory.Create(); }
                        #region

                        if (fileType == ".mp4")
                        {
                            bool isRun = false;
                            lock (_oMultiDownloadCont)
                            {
                                // When five videos are already counted as running, this one is
                                // skipped. It is not marked as in progress, so it stays pending
                                // and can be picked again later. Otherwise it takes a slot under
                                // the same lock, which the finally block releases.
                                if (_MultiDownloadCont >= 5) { isRun = true; }
                                else { _MultiDownloadCont = _MultiDownloadCont + 1; isVideoSlot = true; }//视频常数++
                            }
                            //视频常数控制
                            if (isRun) { continue; }
                            LogManager.WriteMessage_MP4(downLoadFileInfo.url, ParObject.ToString());
                        }
                        // The id is marked as in progress so GetCurrSaveFileUrl will not hand it
                        // to another thread. If another thread already holds it, this pass gives
                        // it up. The finally block clears the mark only when this pass set it.
                        lock (oDicHandleUrl)
                        {
                            if (!dicHandleUrl.ContainsKey(id)) { dicHandleUrl.Add(id, fileType); isHandle = true; }
                            else { continue; }
                        }

                        // On success, the id is added to the saved set once and the OK log is
                        // written; a second success for the same id is ignored.
                        if (DownLoader.ConnToService.GetFileByURL(downLoadFileInfo.url, blogPath, tempPath, fileType, isAgainDownFile))
                        {
                            lock (oDicSavedImage)
                            {
                                if (!dicSavedImage.ContainsKey(id))
                                {
                                    dicSavedImage.Add(id, downLoadFileInfo.url);
                                    LogManager.WriteMessage_OK(downLoadFileInfo.url, ParObject.ToString());
                                }
                            }
                        }
                        else
                        {
                            lock (oDicTempFailImage)
                            {
                                // Because the counter starts at 0, the check below first passes on
                                // the third failure (0, 1, 2), so an id is retried twice before it
                                // moves to the failed set. Until then it stays pending and can be
                                // picked again.
                                if (!dicTempFailImage.ContainsKey(id)) { dicTempFailImage.Add(id, 0); }
                                else { dicTempFailImage[id] = dicTempFailImage[id] + 1; }
                                if (dicTempFailImage[id] > 1)
                                {
                                    lock (oDicFailImage)
                                    {
                                        if (!dicFailImage.ContainsKey(id)) { dicFailImage.Add(id, string.Empty); }
                                    }
                                }
                            }
                        }
                        #endregion

                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                    #endregion
                }
                catch
                {
                    // Any exception in the pass marks the id as failed at once, with its URL, and
                    // removes it from the saved set so it is not counted in both.
                    lock (oDicFailImage)
                    {
                        if (!dicFailImage.ContainsKey(id))
                        {
                            dicFailImage.Add(id, downLoadFileInfo.url);
                            lock (oDicSavedImage) { if (dicSavedImage.ContainsKey(id)) { dicSavedImage.Remove(id); } }
                        }
                    }
                    Thread.Sleep(100);
                    continue;
                }
                finally
                {
                    // This runs after every pass, including continue and exceptions, so a video
                    // slot is never kept and an id is never left marked as in progress. Only the
                    // pass that took the slot or set the mark gives it back.
                    if (isVideoSlot) { lock (_oMultiDownloadCont) { _MultiDownloadCont = _MultiDownloadCont - 1; } }//视频常数--
                    lock (oDicHandleUrl)
                    {
                        if (isHandle && dicHandleUrl.ContainsKey(id)) { dicHandleUrl.Remove(id); }
                    }
                }
                // Download threads exit only once the stop signal is set. Passes that end with
                // continue skip this check and loop again.
                if (iCurPage == int.MaxValue) { break; }
            }

        }

        #endregion

        private void ThreadLog(object ParObject)
        { }
        #endregion

        #region M
        /// <summary>
        /// 取得当前页的全部图片
        /// </summary>
        /// <param name="url"></param>
        /// <param name="blogName"></param>
        private void GetCurrPageFile(string url, string blogName)
        {
            // Media found on this page, keyed by the MD5 of the URL, so a URL repeated within the
            // page is kept once before merging.
            Dictionary<string, DownLoadFileInfo> resultList = new Dictionary<string, DownLoadFileInfo>();
            NameValueCollection dataPairs = new NameValueCollection();
            String result = string.Empty;
            String strerr = string.Empty;

            Tumblr tumblr = null;
            if (DownLoader.ConnToService.Send_Message(url, dataPairs, out result, out strerr))
            {
                //处理返回结果
                // A reply that holds no feed, such as an error page, counts as no answer.
                try
                {
                    int i = result.IndexOf('{');
                    int length = result.LastIndexOf('}') - i + 1;
                    // The order of these replacements matters. If "video-" were replaced before
                    // "video-player-", the key would become "video_player-", which no longer matches
                    // the later replacement.
                    //Json解析
                    tumblr = JsonConvertHelp.Deserialize<Tumblr>(result.Substring(i, length)
                        .Replace("photo-url-", "photo_url_")
                        .Replace("posts-", "posts_")
                        .Replace("video-player-", "video_player_")
                        .Replace("video-", "video_")
                        .Replace("regular-", "regular_"));
                }
                catch { }
            }
            if (tumblr != null)
            {
                // Each post can yield one photo, the images inside its text body, one video, and
                // one entry for each photoset image.
                foreach (post item in tumblr.posts)
                {
                    // Each size field overwrites the previous one, so the last non-blank field in
                    // the order 75 to 1280 wins, which is normally the largest size present.
                    string postUrl = string.Empty;
                    /*photo*/
                    if (!string.IsNullOrWhiteSpace(item.photo_url_75)) { postUrl = item.photo_url_75; }
                    if (!string.IsNullOrWhiteSpace(item.photo_url_100)) { postUrl = item.photo_url_100; }
                    if (!string.IsNullOrWhiteSpace(item.photo_url_250)) { postUrl = item.photo_url_250; }
                    if (!string.IsNullOrWhiteSpace(item.photo_url_400)) { postUrl = item.photo_url_400; }
                    if (!string.IsNullOrWhiteSpace(item.photo_url_500)) { postUrl = item.photo_url_500; }
                    if (!string.IsNullOrWhiteSpace(item.photo_url_1280)) { postUrl = item.photo_url_1280; }
                    if (!string.IsNullOrWhiteSpace(postUrl))
                    {
                        string md5Key = Md5Helper.MD5(postUrl);
                        if (!resultList.ContainsKey(md5Key))
                        {
                            DownLoadFileInfo d = new DownLoadFileInfo();
                            d.url = postUrl;
                            // The file type is everything from the last dot onward; for example, a
                            // URL ending in abc_1280.jpg gives ".jpg". DownLoadFile uses it to
                            // tell videos apart from other files.
                            d.fileType = postUrl.Substring(postUrl.LastIndexOf('.'));
                            resultList[md5Key] = d;
                        }
                    }
                    /*regular_body*/
                    if (!string.IsNullOrWhiteSpace(item.regular_body))
                    {
                        string input = item.regular_body;
                        // The pattern matches whole img tags whose src contains a png, jpg, bmp or
                        // gif extension, in any letter case. Its only group is non-capturing, so
                        // each match has a single group, the whole tag.
                        string pattern = "<img\\b[^>]*src\\s*=\\s*[^>]*\\.(?:png|jpg|bmp|gif)[^>]*>";
                        Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                        foreach (Match imgMatch in r.Matches(input))
                        {
                            for (int i = 0; i < imgMatch.Groups.Count; i++)
                            {
                                string imgTag = imgMatch.Groups[i].Value;
                                // The src attribute is first written as src="...", whatever its
                                // case, spacing or quotes, so that every form can be cut with the
                                // same rule. The +5 skips past the text src=" to reach the address.
                                string srcQuoted = Regex.Replace(imgTag.Replace("'", "\""), "src\\s*=\\s*\"?([^\"\\s>]+)\"?", "src=\"$1\"", RegexOptions.IgnoreCase);
                                // For <img SRC='a.jpg'>, the quotes become double, the attribute
                                // becomes src="a.jpg", and the cut after src=" leaves a.jpg"
                                // followed by the rest of the tag. The next line then stops at the
                                // quote, which leaves a.jpg.
                                string fromSrc = srcQuoted.Substring(srcQuoted.IndexOf("src=") + 5);
                                string imgUrl = fromSrc.Substring(0, fromSrc.IndexOf("\""));
                                string md5Key = Md5Helper.MD5(imgUrl);
                                if (!resultList.ContainsKey(imgUrl))
                                {
                                    DownLoadFileInfo d = new DownLoadFileInfo();
                                    d.url = imgUrl;
                                    d.fileType = imgUrl.Substring(imgUrl.LastIndexOf('.'));
                                    resultList[md5Key] = d;
                                }
                            }
                        }
                    }
                    /*video_player*/
                    if (!string.IsNullOrWhiteSpace(item.video_player) && (item.video_player).ToUpper() != "FALSE")
                    {
                        // Single quotes become double so the cut below ends at either kind of
                        // quote. The replacement keeps the length, so the index found in the
                        // unreplaced text still points at src= in player.
                        string player = item.video_player.Replace("'", "\"");
                        string fromSrc = player.Substring(item.video_player.IndexOf("src=") + 5);
                        string videoUrl = fromSrc.Substring(0, fromSrc.IndexOf("\""));
                        if (!string.IsNullOrWhiteSpace(videoUrl))
                        {
                            string md5Key = Md5Helper.MD5(videoUrl);
                            if (!resultList.ContainsKey(md5Key))
                            {
                                DownLoadFileInfo d = new DownLoadFileInfo();
                                d.url = videoUrl;
                                // The file type is fixed as .mp4, so every player source passes
                                // through DownLoadFile's limit on concurrent videos.
                                d.fileType = ".mp4";
                                resultList[md5Key] = d;
                            }
                        }
                    }
                    /*photos*/
                    foreach (photo p in item.photos)
                    {
                        postUrl = string.Empty;
                        if (!string.IsNullOrWhiteSpace(p.photo_url_75)) { postUrl = p.photo_url_75; }
                        if (!string.IsNullOrWhiteSpace(p.photo_url_100)) { postUrl = p.photo_url_100; }
                        if (!string.IsNullOrWhiteSpace(p.photo_url_250)) { postUrl = p.photo_url_250; }
                        if (!string.IsNullOrWhiteSpace(p.photo_url_400)) { postUrl = p.photo_url_400; }
                        if (!string.IsNullOrWhiteSpace(p.photo_url_500)) { postUrl = p.photo_url_500; }
                        if (!string.IsNullOrWhiteSpace(p.photo_url_1280)) { postUrl = p.photo_url_1280; }
                        if (!string.IsNullOrWhiteSpace(postUrl))
                        {
                            string md5Key = Md5Helper.MD5(postUrl);
                            if (!resultList.ContainsKey(md5Key))
                            {
                                DownLoadFileInfo d = new DownLoadFileInfo();
                                d.url = postUrl;
                                d.fileType = postUrl.Substring(postUrl.LastIndexOf('.'));
                                resultList[md5Key] = d;
                            }
                        }
                    }
                }


            }
            #region Save

            if (resultList.Count > 0)
            {
                // The merge runs under the total lock. An id that was already collected keeps its
                // existing entry, so a URL seen again on a later page is not added twice.
                lock (oDicTotalFileUrl)
                {
                    foreach (var item in resultList.Keys)
                    {
                        if (!dicTotalFileUrl.ContainsKey(item)) { dicTotalFileUrl.Add(item, resultList[item]); }
                    }
                }
            }
            // The 200 ms pause spaces out the harvester's feed requests.
            Thread.Sleep(200);
            #endregion

        }

        /// <summary>
        /// 当前页数
        /// </summary>
        /// <param name="total"></param>
        /// <returns></returns>
        private int GetStartPageIndex(int total)
        {
            // Returns the 1-based start of the next 50-post batch and advances iCurPage under
            // oCurPage. The first call returns 1. Later calls add 50 while iCurPage + 50 is within
            // total; otherwise they return int.MaxValue without moving iCurPage. With a total of
            // 100, the calls give 1, 51, then int.MaxValue.
            int index = 0;
            lock (oCurPage)
            {
                if (iCurPage == 0)
                {
                    iCurPage = 1; index = 1;
                }
                else
                {
                    index = iCurPage;
                    if ((iCurPage + 50) > total)
                    {
                        index = int.MaxValue;
                    }
                    else
                    {
                        index = iCurPage + 50;
                        iCurPage = index;
                    }

                }
            }
            return index;
        }
        /// <summary>
        /// 获取【到下】URL
        /// </summary>
        /// <param name="id"></param>
        /// <param name="downLoadFileInfo"></param>
        /// <returns></returns>
        private bool GetCurrSaveFileUrl(out string id, out DownLoadFileInfo downLoadFileInfo)
        {
            // Picks one pending id at random and returns its URL and type, or returns false when
            // none is pending. It also sets the stop signal once nothing remains to be done.
            bool result = false;
            id = string.Empty;
            string url = string.Empty;
            string fileType = string.Empty;
            downLoadFileInfo = new DownLoadFileInfo();
            try
            {
                if (dicTotalFileUrl.Count > 0)
                {
                    List<string> list = new List<string>();
                    // The locks are nested in the order total, failed, saved, handle. The nested
                    // pairs in DownLoadFile (temp-fail then failed, and failed then saved) keep
                    // the same relative order.
                    lock (oDicTotalFileUrl)
                    lock (oDicFailImage)
                    lock (oDicSavedImage)
                    lock (oDicHandleUrl)
                    {
                        foreach (var k in dicTotalFileUrl.Keys)
                        {
                            // An id is pending when it has been collected but is not saved, failed
                            // or currently in progress.
                            if (!dicSavedImage.ContainsKey(k) && !dicFailImage.ContainsKey(k) && !dicHandleUrl.ContainsKey(k))
                            {
                                list.Add(k);
                            }
                        }
                    }
                    int i;
                    // Random.Next(0) returns 0, so an empty list still gives an index, and the
                    // count check below sends it down the false path. A random pick spreads the
                    // threads over different pending items.
                    lock (rd) { i = rd.Next(list.Count); }
                    string si = string.Empty;
                    if (list.Count != 0)
                    {
                        if (i >= 0)
                        {
                            if (list.Count > i)
                            {
                                si = list[i];
                                id = si;
                                lock (oDicTotalFileUrl)
                                {
                                    url = dicTotalFileUrl[si].url;
                                    fileType = dicTotalFileUrl[si].fileType;
                                }
                                downLoadFileInfo.url = url;
                                downLoadFileInfo.fileType = fileType;
                                result = true;
                            }
                        }
                    }
                    // Any blank id, URL or type turns the result into false, so a caller never
                    // gets a half-filled item.
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(fileType))
                    {
                        result = false;
                    }
                }
                else
                {
                    // When nothing has been collected yet, the stop signal is set only once the
                    // harvester has ended, as with a blog whose posts held no media.
                    if (threadGetImageUrl == null || threadGetImageUrl.ThreadState == ThreadState.Stopped)
                    {
                        iCurPage = int.MaxValue;
                    }
                    return result;
                }

            }
            catch
            {
                result = false;
            }
            // After a normal pick as well, the stop signal is set once the harvester has stopped
            // and every collected id is saved or failed. The download threads then exit, and the
            // watch loop can finish.
            if (threadGetImageUrl.ThreadState == ThreadState.Stopped && dicFailImage.Count + dicSavedImage.Count == dicTotalFileUrl.Count)
            {
                iCurPage = int.MaxValue;
            }
            return result;
        }


        #endregion
    }
}
