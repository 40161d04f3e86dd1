/*
 * Downloads every photo, inline body image and video source from one blog's JSON read API into a
 * per-blog folder. It uses one URL-collecting thread and many download threads. Init reads
 * arguments and restores the saved URL map, then RunWorkers learns the post total, starts the
 * collector, which pages through the feed 50 posts at a time, and starts the downloaders, which
 * take random pending entries. All threads share dictionaries keyed by the MD5 of each URL, each
 * with its own lock object, and iCurPage set to int.MaxValue marks collection as over. Init then
 * polls once a second until every collected item is saved or failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using TALNELIX.ShareClass;
using DownLoader;
using TumblrDownLoadImage;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;


namespace Loader
{
    /// <summary>
    /// One instance holds the whole run's shared state; Init is called once and blocks until the
    /// run ends.
    /// </summary>
    public class DoMainNew
    {
        /// <summary>
        /// Holds the feed's posts_total, a post count rather than a page count; the collector asks
        /// for start offsets up to it in steps of 50.
        /// </summary>
        private int iMaxPage = 0;
        /// <summary>
        /// 1-based offset of the last batch handed out by GetStartPageIndex, or int.MaxValue once
        /// URL collection is over; every worker thread reads it as the shared finish flag.
        /// </summary>
        private int iCurPage = 0;
        private int _MultiDownloadCont = 0;
        /// <summary>
        /// Used only in the total thread count printed on the progress line.
        /// </summary>
        private int iUrlLoader = 1;
        /// <summary>
        /// Number of download threads started; the second argument replaces it when it parses as an
        /// integer.
        /// </summary>
        private int iImgLoader = 167;

        /// <summary>
        /// {0} is the blog name and {1} the zero-based start offset; each request asks for 50
        /// posts.
        /// </summary>
        private string tempUrl = "http://{0}.tumblr.com/api/read/json?start={1}&num=50&debug=1";
        private string Str_VodieFileCatchPath = @"Cache\File\Vodie\";
        private string Str_ImageFileCatchPath = @"Cache\File\Image\";
        /// <summary>
        /// Root for saved files; each blog gets its own subfolder under the startup directory.
        /// </summary>
        private string Str_FileCatchPath = @"Cache\Tumblr\";
        /// <summary>
        /// Holds each blog's collected-URL file and is also passed to GetFileByURL as its second
        /// path argument.
        /// </summary>
        private string Str_CatchPath = @"Cache\_Temp\";


        /// <summary>
        /// Set by Init to Cache\_Temp\_.&lt;blog&gt; under the startup directory.
        /// </summary>
        private string Str_FilePath_Urls = string.Empty;

        /// <summary>
        /// Guards only the read-modify-write of iCurPage in GetStartPageIndex; the other reads and
        /// writes of iCurPage don't take it.
        /// </summary>
        private object oCurPage = new object();
        /// <summary>
        /// Every file collected so far, keyed by the MD5 of its URL; the same key names the file in
        /// every other dictionary here.
        /// </summary>
        private Dictionary<string, DownLoadFileInfo> dicTotalFileUrl = new Dictionary<string, DownLoadFileInfo>();
        private object oDicTotalFileUrl = new object();
        /// <summary>
        /// Keys saved successfully, mapped to their URL.
        /// </summary>
        private Dictionary<string, string> dicSavedImage = new Dictionary<string, string>();
        private object oDicSavedImage = new object();
        /// <summary>
        /// Keys given up on; the value is empty after repeated download failures and holds the URL
        /// after an exception.
        /// </summary>
        private Dictionary<string, string> dicFailImage = new Dictionary<string, string>();
        private object oDicFailImage = new object();

        /// <summary>
        /// Per-key failure count: the first failure stores 0 and each later one adds 1.
        /// </summary>
        private Dictionary<string, int> dicTempFailImage = new Dictionary<string, int>();
        private object oDicTempFailImage = new object();

        /// <summary>
        /// Keys some download thread is working on right now, mapped to file type, so no two
        /// threads take the same file and running videos can be counted.
        /// </summary>
        private Dictionary<string, string> dicHandleUrl = new Dictionary<string, string>();
        private object oDicHandleUrl = new object();


        private object _oMultiDownloadCont = new object();

        // One generator for all threads, taken under its own lock: generators made at the same
        // moment share a seed and would hand every thread the same item.
        private Random someRandomItem = new Random();


        /// <summary>
        /// Download threads read its state to tell whether collection has stopped, so it is
        /// assigned before they start.
        /// </summary>
        private Thread threadGetImageUrl;

        /// <summary>
        /// Read by Init's monitor loop; a thread counts as active there only while its state is
        /// Running.
        /// </summary>
        private List<Thread> listThreadDownLoadImage;

        /// <summary>
        /// Parses arguments, loads saved state and starts the workers, then blocks in a monitor
        /// loop until the run finishes; with no arguments it shows usage and returns after a key
        /// press.
        /// </summary>
        public void Init(string[] args)
        {



            // Registered before any other work so that assemblies embedded as resources can be
            // found as soon as they are first needed.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            string strBlogName = string.Empty;
            int iParaImageLoader = int.MinValue;
            if (args != null && args.Length > 0)
            {
                if (args.Length > 0)
                {
                    // The first argument is the blog's subdomain, used in the API URL, folder
                    // names and log paths.
                    strBlogName = args[0];
                }
                if (args.Length > 1)
                {
                    // A non-numeric second argument is ignored and the default thread count stays.
                    if (Int32.TryParse(args[1], out iParaImageLoader))
                    {
                        this.iImgLoader = iParaImageLoader;
                    }
                }
            }
            else
            {
                // With no arguments, prints usage (blog name required, thread count optional) and
                // an example, then waits for a key.
                Console.WriteLine("请输入Tumblr的二级域名。");

                Console.WriteLine("【例】 ");
                Console.WriteLine("  命令行 Loader.exe 参数1 参数2");
                Console.WriteLine("  参数说明  [必填]参数1: 博客名     ");
                Console.WriteLine("  参数说明  [选填]参数2: 最大线程数 ");
                Console.WriteLine("  ----------------------------------------");

                Console.WriteLine("  下载网址 http://exampleblog.tumblr.com/");
                Console.WriteLine("  命令行 Loader exampleblog 88");
                Console.WriteLine("  ----------------------------------------");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("当前Tumblr的二级域名[http://{0}.tumblr.com/]。", strBlogName);

            LogManager.WriteMessage_ProgramLog(string.Format("▼程序启动，[http://{0}.tumblr.com/]", strBlogName));


            //记录下载地址
            string str_DownLoadPath = Path.Combine(Application.StartupPath, Str_CatchPath);
            // Example: blog abc gives Cache\_Temp\_.abc under the startup directory.
            Str_FilePath_Urls = Path.Combine(str_DownLoadPath, "_." + strBlogName);
            Directory.CreateDirectory(str_DownLoadPath);

            // Only the collected URL map survives between runs; the saved, failed and in-flight
            // sets start empty, so every restored entry is handed to the downloader again.
            if (File.Exists(Str_FilePath_Urls))
            {
                string str_Urls = File.ReadAllText(Str_FilePath_Urls);
                dicTotalFileUrl = JsonConvertHelp.Deserialize<Dictionary<string, DownLoadFileInfo>>(str_Urls);
            }

            // Covers a saved file whose content deserializes to null.
            if (dicTotalFileUrl == null)
            {
                dicTotalFileUrl = new Dictionary<string, DownLoadFileInfo>();
            }

            // Returns once the post total is known and all threads have been started.
            RunWorkers(strBlogName);


            while (true)
            {
                // Sampled once a second; the counts below are read without the dictionary locks,
                // so they are a snapshot that may lag.
                Thread.Sleep(1000);
                bool _isRunning_GetFileUrl = false;
                bool _isRunning_DownLoadFile = false;
                int _ThreadCount = 0;
                // The collector counts as alive in any state but Stopped, including while it
                // sleeps.
                if (threadGetImageUrl != null && threadGetImageUrl.ThreadState != ThreadState.Stopped)
                {
                    _ThreadCount++;
                    _isRunning_GetFileUrl = true;
                }
                if (listThreadDownLoadImage != null)
                {
                    for (int i = 0; i < listThreadDownLoadImage.Count; i++)
                    {
                        // Download threads spend much of their time in Sleep or waiting on I/O, so
                        // this counts only those running at the moment of the sample.
                        if (listThreadDownLoadImage[i] != null && listThreadDownLoadImage[i].ThreadState == ThreadState.Running)
                        {
                            _ThreadCount++;
                            _isRunning_DownLoadFile = true;
                        }
                    }
                }
                int iSaved = 0;
                int iFail = 0;
                int iHasHandle = 0;
                int iHasToTotal = 0;
                iSaved = this.dicSavedImage.Count;
                iFail = this.dicFailImage.Count;
                iHasToTotal = this.dicTotalFileUrl.Count;
                iHasHandle = this.dicHandleUrl.Count;



                int iHas = iSaved + iFail;

                // ○ when handled equals collected, ▲ when more are handled than collected, ▼ while
                // items remain.
                string strFlag = ((iHas == iHasToTotal) ? "○" : ((iHas > iHasToTotal) ? "▲" : "▼"));
                double dbPercent = 0;
                if (iCurPage == int.MaxValue)
                {
                    dbPercent = 1;
                }
                else if (iCurPage + 50 >= iMaxPage)
                {
                    dbPercent = 1;
                }
                else if (iMaxPage != 0)
                {
                    dbPercent = (iCurPage * 1.0) / (iMaxPage * 1.0);
                }

                // The percentage shown is handled over collected; for example, 30 saved plus 10
                // failed out of 80 collected prints 50 percent.
                dbPercent = (iSaved * 1.0 + iFail * 1.0) / (iHasToTotal * 1.0);


                // The run ends only when the collector has stopped, no download thread is Running,
                // collection is marked over and every collected item is saved or failed.
                if (!_isRunning_GetFileUrl && !_isRunning_DownLoadFile && iCurPage == int.MaxValue && iHas == iHasToTotal)
                {
                    if (this.dicFailImage.Count > 0)
                    {
                        // Each failed key is written to the blog's NG log together with its stored
                        // value.
                        foreach (var item in this.dicFailImage.Keys)
                        {
                            LogManager.WriteMessage_NG(string.Format("{0}==>{1}",
                                                      item, this.dicFailImage[item]
                                                      ), strBlogName);
                        }
                    }


                    LogManager.WriteMessage_ProgramLog(string.Format("○[成功+失败=已处理/已采集]==>[({0}+{1}={2})/{3}]", iSaved, iFail, iHas, iHasToTotal));

                    LogManager.WriteMessage_ProgramLog(string.Format("▲程序处理完成，BlogName：{0}", strBlogName));
                    break;
                }


                // Fields: blog, time, active/total threads, (saved+failed=handled)/collected,
                // flag, in-flight count, percent.
                Console.WriteLine("[{0}][{1}]■[{2}/{3}]■[({4}+{5}={6})/{7}][{8}]Handle:[{9}]■[{10:p}]",
                                                     strBlogName, DateTime.Now.ToLongTimeString(),
                                                     _ThreadCount,
                                                     (iImgLoader + iUrlLoader),
                                                     iSaved, iFail, iHas, iHasToTotal, strFlag, iHasHandle, dbPercent);
            }

            Console.WriteLine(">>>>>>OK<<<<<<<");
        }


        private void RunWorkers(string blogName)
        {
            // Joined so that iMaxPage, or the finish marker, is set before the collector starts;
            // the collector loops only while its offset is below iMaxPage, so a total of 0 means
            // no batch requests.
            Thread _thMaxCount = new Thread((object ParObject) => { ThreadGetMaxCoun(ParObject); });
            _thMaxCount.Start(blogName);
            _thMaxCount.Join();


            this.threadGetImageUrl = new Thread((object ParObject) => { this.ThreadGetFileUrl(ParObject); });
            this.threadGetImageUrl.Priority = ThreadPriority.Highest;
            this.threadGetImageUrl.Start(blogName);

            this.listThreadDownLoadImage = new List<Thread>();

            // Each downloader gets the blog name for its output folder; a thread count of zero or
            // less starts none.
            for (int i = 0; i < this.iImgLoader; i++)
            {
                Thread th = new Thread((object ParObject) => { this.DownLoadFile(ParObject); });
                this.listThreadDownLoadImage.Add(th);
                th.Priority = ThreadPriority.Lowest;
                th.Start(blogName);
            }

            Thread threadLog = new Thread((object ParObject) => { ThreadLog(ParObject); });            
        }

        /// <summary>
        /// Asks the feed for posts_total with retries and sets iMaxPage, or sets the finish marker
        /// if the blog never answers; on success it then posts the total to a statistics endpoint.
        /// </summary>
        private void ThreadGetMaxCoun(object ParObject)
        {
            // Requests offset 1; only posts_total of the reply is used.
            string tempPostsApiUrlTmp = string.Format(this.tempUrl, ParObject.ToString(), 1, 1);
            //获取最大页数
            int whileIndex = 0, whileIndexMax = 10;
            // Up to 11 attempts, 100 ms apart: the give-up check runs after each failed attempt
            // and passes once whileIndex reaches 10.
            while (true)
            {
                NameValueCollection paras = new NameValueCollection();
                string strResult = string.Empty;
                string strResultStatus = string.Empty;

                int iMax = 0;
                Tumblr tumblr = null;
                if (ConnToService.Send_Message(tempPostsApiUrlTmp, paras, out strResult, out strResultStatus))
                {
                    // A reply that holds no feed, such as an error page, counts as no answer.
                    try
                    {
                        // Keeps only the text from the first '{' to the last '}', so anything
                        // wrapped around the JSON object is dropped.
                        int iStart = strResult.IndexOf('{');
                        int stop = strResult.LastIndexOf('}') - iStart + 1;
                        // Hyphenated keys are rewritten with underscores to match the Tumblr
                        // type's members, e.g. posts-total becomes posts_total.
                        tumblr = JsonConvertHelp.Deserialize<Tumblr>(strResult.Substring(iStart, stop)
                            .Replace("photo-url-", "photo_url_")
                            .Replace("posts-", "posts_"));
                    }
                    catch
                    {
                    }
                } 

                if (tumblr != null)
                {
                    iMax = tumblr.posts_total;
                }
                // A total of 0 counts the same as a failed request.
                if (iMax != 0)
                {
                    this.iMaxPage = iMax;
                    Console.WriteLine("当前博客下最大页数为：{0}", iMax);
                    LogManager.WriteMessage_ProgramLog(string.Format("○当前博客下最大页数为：{0}", iMax));
                    break;
                }
                else if (whileIndex >= whileIndexMax)
                {
                    // For an unreachable blog the marker stops the collector before it requests
                    // anything and lets downloaders exit once restored items are handled.
                    this.iCurPage = int.MaxValue;
                    Console.WriteLine("当前博客不能访问");
                    LogManager.WriteMessage_ProgramLog(string.Format("○当前博客不能访问:{0}，URL:{1}", ParObject.ToString(), tempPostsApiUrlTmp));
                    break;
                }

                Thread.Sleep(100);
                whileIndex++;
            }

            try
            {
                // No report is sent for a blog that could not be read.
                if (this.iCurPage == int.MaxValue)
                {
                    return;
                }

                string url = "http://stats.example/Home/Index/Statistics";
                NameValueCollection paras = new NameValueCollection();
                paras.Add("_BlogName", ParObject.ToString());
                paras.Add("_MaxPage", this.iMaxPage.ToString());
                string strResult = string.Empty;
                string strResultStatus = string.Empty;
                // Blog name and total are posted; the reply and any exception are ignored.
                ConnToService.Send_Message(url, paras, out strResult, out strResultStatus);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Claims start offsets from GetStartPageIndex and fetches each batch until the offsets run
        /// out or the finish marker appears.
        /// </summary>
        private void ThreadGetFileUrl(object ParObject)
        {
            int iIndex = 0;
            while (iIndex < this.iMaxPage)
            {
                if (this.iCurPage == int.MaxValue) break;

                if (this.iCurPage >= this.iMaxPage)
                {
                    return;
                }
                // Example with 120 posts: offsets 1, 51 and 101 are fetched as start=0, 50 and
                // 100; the next call returns int.MaxValue.
                iIndex = GetStartPageIndex(this.iMaxPage);

                if (iIndex == int.MaxValue)
                {
                    // Setting the marker also ends the while loop, since iIndex is now
                    // int.MaxValue.
                    this.iCurPage = int.MaxValue;
                }
                else
                {
                    // Offsets are 1-based, so 1 is subtracted for the API's zero-based start.
                    GetCurrPageFile(string.Format(tempUrl, ParObject.ToString(), iIndex - 1, 50), ParObject.ToString());
                }
            }
        }

        /// <summary>
        /// Worker loop: claims a random pending item, downloads it, records success or failure and
        /// releases the claim, until the run is finished.
        /// </summary>
        private void DownLoadFile(object ParObject)
        {
            string _url_id = string.Empty;
            DownLoadFileInfo curr_DownLoadFileInfo = new DownLoadFileInfo();


            while (true)
            {
                // Half-second pause on each pass; an empty queue adds another half second.
                Thread.Sleep(500);
                bool _isHandle = false;
                try
                {
                    if (!GetCurrSaveFileUrl(out _url_id, out curr_DownLoadFileInfo))
                    {
                        Thread.Sleep(500);
                        // Exits only after collection is marked over and every collected item is
                        // saved or failed.
                        if ((this.iCurPage == int.MaxValue)
                            && this.dicTotalFileUrl.Count == this.dicSavedImage.Count + this.dicFailImage.Count)
                        {
                            break;
                        }
                        continue;
                    }

                    bool _isAgainDownFile;
                    lock (this.oDicTempFailImage)
                    {
                        // Items that failed before are retried with this flag passed to
                        // GetFileByURL.
                        _isAgainDownFile = this.dicTempFailImage.ContainsKey(_url_id);
                    }

                    string _curr_FileType = curr_DownLoadFileInfo.fileType;

                    string _cut_BlogFilePath
                        = Path.Combine(Application.StartupPath, Str_FileCatchPath);

                    string _Str_DownLoadPath
                        = Path.Combine(Application.StartupPath, Str_CatchPath);


                    string _cut_BlogPath = Path.Combine(_cut_BlogFilePath, ParObject.ToString());

                    // Each pass makes sure the blog folder exists; DirectoryInfo.Create does
                    // nothing when the folder is already there.
                    DirectoryInfo _Dir = new DirectoryInfo(_cut_BlogPath);
                    if (!Directory.Exists(_Dir.FullName))
                    {
                        _Dir.Create();
                    }


                    //去除重复下载的已处理的文件
                    lock (this.oDicHandleUrl)
                    {

                        // Counts running videos; with two or more already in flight, another .mp4
                        // is skipped and stays pending for a later pass.
                        int iMp4 = 0;
                        foreach (var item in this.dicHandleUrl.Keys)
                        {
                            if (this.dicHandleUrl[item].Equals(".mp4"))
                            {
                                iMp4++;
                            }
                        }

                        if (iMp4 >= 2)
                        {
                            if (_curr_FileType.Equals(".mp4"))
                            {
                                // A continue inside try still runs finally, but _isHandle is still
                                // false there, so no claim is removed.
                                continue;
                            }
                        }


                        // The claim is made under the same lock as the video count, so check and
                        // claim happen together; a key another thread holds is skipped.
                        if (!this.dicHandleUrl.ContainsKey(_url_id))
                        {
                            this.dicHandleUrl.Add(_url_id, _curr_FileType);
                            _isHandle = true;
                        }
                        else
                        {
                            continue;
                        }

                        //处理Mp4
                        if (_curr_FileType.Equals(".mp4"))
                        {
                            LogManager.WriteMessage_MP4(curr_DownLoadFileInfo.url, ParObject.ToString());
                        }
                    }


                    // Runs outside any lock so that downloads proceed in parallel.
                    if (ConnToService.GetFileByURL(curr_DownLoadFileInfo.url, _cut_BlogPath, _Str_DownLoadPath, _curr_FileType, _isAgainDownFile))
                    {
                        lock (this.oDicSavedImage)
                        {
                            // The ContainsKey guard keeps a second success for the same key from
                            // throwing on Add.
                            if (!this.dicSavedImage.ContainsKey(_url_id))
                            {
                                this.dicSavedImage.Add(_url_id, curr_DownLoadFileInfo.url);
                                LogManager.WriteMessage_OK(curr_DownLoadFileInfo.url, ParObject.ToString());
                            }
                        }
                    }
                    else
                    {
                        //增加图片重新下载次数
                        lock (this.oDicTempFailImage)
                        {
                            if (!this.dicTempFailImage.ContainsKey(_url_id))
                            {
                                this.dicTempFailImage.Add(_url_id, 0);
                            }
                            else
                            {
                                // Example: failures store 0, then 1, then 2; only the third
                                // exceeds 1 and moves the key to dicFailImage, so an item gets
                                // three attempts.
                                this.dicTempFailImage[_url_id]++;
                            }


                            if (this.dicTempFailImage[_url_id] > 1)
                            {
                                lock (this.oDicFailImage)
                                {
                                    if (!this.dicFailImage.ContainsKey(_url_id))
                                    {
                                        this.dicFailImage.Add(_url_id, string.Empty);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception fails the item at once, storing its URL, and drops it from the
                    // saved set so it is not counted twice.
                    lock (this.oDicFailImage)
                    {
                        if (!this.dicFailImage.ContainsKey(_url_id))
                        {
                            this.dicFailImage.Add(_url_id, curr_DownLoadFileInfo.url);
                            lock (this.oDicSavedImage)
                            {
                                if (this.dicSavedImage.ContainsKey(_url_id))
                                {
                                    this.dicSavedImage.Remove(_url_id);
                                }
                            }
                        }
                    }

                    Thread.Sleep(100);
                    continue;
                }
                finally
                {
                    // Releases only a claim this thread made; once released, a key that is neither
                    // saved nor failed is pending again and can be retried.
                    lock (this.oDicHandleUrl)
                    {
                        if (_isHandle && this.dicHandleUrl.ContainsKey(_url_id))
                        {
                            this.dicHandleUrl.Remove(_url_id);
                        }
                    }
                }
                if ((this.iCurPage == int.MaxValue)
                    && this.dicTotalFileUrl.Count == this.dicSavedImage.Count + this.dicFailImage.Count)
                {
                    break;
                }
            }
        }

        private void ThreadLog(object ParObject)
        {
        }


        /// <summary>
        /// Fetches one batch of posts, gathers photo, inline image and video URLs into a local map
        /// keyed by MD5, merges the new ones into dicTotalFileUrl and rewrites the URL file when
        /// anything was added.
        /// </summary>
        private void GetCurrPageFile(string url, string blogName)
        {

            Dictionary<string, DownLoadFileInfo> dicTmp = new Dictionary<string, DownLoadFileInfo>();

            var paras = new NameValueCollection();

            string strResult = string.Empty;
            string strResultStatus = string.Empty;

            Tumblr tumblr = null;

            if (ConnToService.Send_Message(url, paras, out strResult, out strResultStatus))
            {
                // A reply that holds no feed, such as an error page, counts as no answer.
                try
                {
                    int iStart = strResult.IndexOf('{');
                    int stop = strResult.LastIndexOf('}') - iStart + 1;
                    // More keys are rewritten here than in the total request, because this method
                    // also reads post fields such as video-player and regular-body.
                    tumblr = JsonConvertHelp.Deserialize<Tumblr>(strResult.Substring(iStart, stop)
                        .Replace("photo-url-", "photo_url_")
                        .Replace("posts-", "posts_")
                        .Replace("video-player-", "video_player_")
                        .Replace("video-", "video_")
                        .Replace("regular-", "regular_"));
                }
                catch
                {
                }
            }

            if (tumblr != null)
            {
                foreach (var post in tumblr.posts)
                {
                    string uri = string.Empty;

                    // Later lines overwrite earlier ones, so the largest non-blank size wins; with
                    // only 250 and 500 present, the 500 URL is kept.
                    if (!string.IsNullOrWhiteSpace(post.photo_url_75)) uri = post.photo_url_75;
                    if (!string.IsNullOrWhiteSpace(post.photo_url_100)) uri = post.photo_url_100;
                    if (!string.IsNullOrWhiteSpace(post.photo_url_250)) uri = post.photo_url_250;
                    if (!string.IsNullOrWhiteSpace(post.photo_url_400)) uri = post.photo_url_400;
                    if (!string.IsNullOrWhiteSpace(post.photo_url_500)) uri = post.photo_url_500;
                    if (!string.IsNullOrWhiteSpace(post.photo_url_1280)) uri = post.photo_url_1280;

                    if (!string.IsNullOrWhiteSpace(uri))
                    {
                        string strkey = Md5Helper.MD5(uri);
                        if (!dicTmp.ContainsKey(strkey))
                        {
                            DownLoadFileInfo downLoadFileInfo = new DownLoadFileInfo();
                            downLoadFileInfo.url = uri;
                            // The file type is the text from the last dot on, e.g. .../abc.jpg
                            // gives .jpg.
                            downLoadFileInfo.fileType = uri.Substring(uri.LastIndexOf('.'));
                            dicTmp[strkey] = downLoadFileInfo;
                        }
                    }


                    if (!string.IsNullOrWhiteSpace(post.regular_body))
                    {
                        string inputStr = post.regular_body;
                        // Matches whole img tags whose src has a png, jpg, bmp or gif extension,
                        // ignoring case.
                        string imagesReg = @"<img\b[^>]*src\s*=\s*[^>]*\.(?:png|jpg|bmp|gif)[^>]*>";
                        Regex r = new Regex(imagesReg, RegexOptions.IgnoreCase);
                        var matchResults = r.Matches(inputStr);
                        foreach (Match match in matchResults)
                        {
                            // The pattern has only non-capturing groups, so Groups holds just the
                            // whole match and this loop runs once per tag.
                            var matchResultCount = match.Groups.Count;
                            for (var _index = 0; _index < matchResultCount; _index++)
                            {
                                string imgTag = match.Groups[_index].Value;
                                // The src attribute is first written as src="...", whatever its case, spacing or quotes.
                                string srcQuoted = Regex.Replace(imgTag.Replace("'", "\""), "src\\s*=\\s*\"?([^\"\\s>]+)\"?", "src=\"$1\"", RegexOptions.IgnoreCase);
                                // The replacement above writes a lowercase src=, so this
                                // case-sensitive search finds it, and +5 skips src=". Example:
                                // <IMG SRC='x/a.png'> becomes <IMG src="x/a.png"> and yields
                                // x/a.png.
                                string fromSrc = srcQuoted.Substring(srcQuoted.IndexOf("src=") + 5);
                                string imgUrl = fromSrc.Substring(0, fromSrc.IndexOf("\""));

                                string strkey = Md5Helper.MD5(imgUrl);

                                if (!dicTmp.ContainsKey(imgUrl))
                                {
                                    DownLoadFileInfo downLoadFileInfo = new DownLoadFileInfo();
                                    downLoadFileInfo.url = imgUrl;
                                    downLoadFileInfo.fileType = imgUrl.Substring(imgUrl.LastIndexOf('.'));
                                    dicTmp[strkey] = downLoadFileInfo;
                                }
                            }
                        }

                    }

                    // A player value of false, in any letter case, means the post has no video.
                    if (!string.IsNullOrWhiteSpace(post.video_player) && post.video_player.ToUpper() != "FALSE")
                    {
                        string player = post.video_player.Replace("'", "\"");
                        string fromSrc = player.Substring(post.video_player.IndexOf("src=") + 5);
                        // The URL is the text after src=" up to the next quote; its type is set to
                        // .mp4 whatever its extension.
                        String videoUrl = fromSrc.Substring(0, fromSrc.IndexOf("\""));
                        if (!string.IsNullOrWhiteSpace(videoUrl))
                        {
                            string strkey = Md5Helper.MD5(videoUrl);
                            if (!dicTmp.ContainsKey(strkey))
                            {
                                DownLoadFileInfo downLoadFileInfo = new DownLoadFileInfo();
                                downLoadFileInfo.url = videoUrl;
                                downLoadFileInfo.fileType = ".mp4";
                                dicTmp[strkey] = downLoadFileInfo;
                            }
                        }
                    }

                    // Each photo in the post's set is chosen by the same largest-size rule as the
                    // post's own fields.
                    foreach (var photo in post.photos)
                    {
                        uri = string.Empty;

                        if (!string.IsNullOrWhiteSpace(photo.photo_url_75)) uri = photo.photo_url_75;
                        if (!string.IsNullOrWhiteSpace(photo.photo_url_100)) uri = photo.photo_url_100;
                        if (!string.IsNullOrWhiteSpace(photo.photo_url_250)) uri = photo.photo_url_250;
                        if (!string.IsNullOrWhiteSpace(photo.photo_url_400)) uri = photo.photo_url_400;
                        if (!string.IsNullOrWhiteSpace(photo.photo_url_500)) uri = photo.photo_url_500;
                        if (!string.IsNullOrWhiteSpace(photo.photo_url_1280)) uri = photo.photo_url_1280;

                        if (!string.IsNullOrWhiteSpace(uri))
                        {
                            string strkey = Md5Helper.MD5(uri);
                            if (!dicTmp.ContainsKey(strkey))
                            {
                                DownLoadFileInfo downLoadFileInfo = new DownLoadFileInfo();
                                downLoadFileInfo.url = uri;
                                downLoadFileInfo.fileType = uri.Substring(uri.LastIndexOf('.'));
                                dicTmp[strkey] = downLoadFileInfo;
                            }
                        }
                    }
                }
            }

            if (dicTmp.Count > 0)
            {
                bool _isAdded = false;

                // Only keys not yet present are added, so a URL repeated across batches keeps its
                // first entry.
                lock (this.oDicTotalFileUrl)
                {
                    foreach (var item in dicTmp.Keys)
                    {
                        if (!this.dicTotalFileUrl.ContainsKey(item))
                        {
                            _isAdded = true;
                            this.dicTotalFileUrl.Add(item, dicTmp[item]);
                        }
                    }
                }

                if (_isAdded)
                {
                    try
                    { 
                        // The whole map is written to a temp file that then replaces the old one,
                        // so the old file is removed only after the new text is fully written; any
                        // I/O error skips saving until the next batch adds something.
                        string strFilePath_temp = Str_FilePath_Urls + "temp";
                        string str = JsonConvertHelp.SerializeObject(this.dicTotalFileUrl);

                        if (File.Exists(strFilePath_temp))
                        {
                            File.Delete(strFilePath_temp);
                        }
                        StreamWriter sw = File.CreateText(strFilePath_temp);
                        sw.Write(str);
                        sw.Close();
                        sw.Dispose();

                        if (File.Exists(Str_FilePath_Urls))
                        {
                            File.Delete(Str_FilePath_Urls);
                        }
                        File.Move(strFilePath_temp, Str_FilePath_Urls);
                    }
                    catch
                    {
                    }
                }
            }
            // Short pause between batch requests.
            Thread.Sleep(200);
        }

        /// <summary>
        /// Hands out the next 1-based offset under oCurPage: the first call returns 1 and later
        /// calls add 50; once that would pass total it returns int.MaxValue and leaves iCurPage
        /// unchanged.
        /// </summary>
        private int GetStartPageIndex(int total)
        {
            int iReturn = 0;
            lock (this.oCurPage)
            {
                if (this.iCurPage == 0)
                {
                    this.iCurPage = 1;
                    iReturn = 1;
                }
                else
                {
                    iReturn = this.iCurPage;
                    // Example with total 120: from 51, 101 is returned and stored; from 101, 151 >
                    // 120, so the end value is returned.
                    if (this.iCurPage + 50 > total)
                    {
                        iReturn = Int32.MaxValue;
                    }
                    else
                    {
                        iReturn = iCurPage + 50;
                        this.iCurPage = iReturn;
                    }
                }
            }
            return iReturn;
        }



        /// <summary>
        /// Picks a random key that is collected but not saved, failed or in flight, and returns
        /// false when none is found. It also sets the finish marker when the collector has stopped
        /// and every item is saved or failed.
        /// </summary>
        private bool GetCurrSaveFileUrl(out string id, out DownLoadFileInfo downLoadFileInfo)
        {
            //暂定根据 KEY（MD5）处理
            //dicTotalFileUrl   获取下载的            
            //dicSavedImage     是否已处理，已保存的
            //dicFailImage      是否已处理，未保存的

            bool isGet = false;
            id = string.Empty;
            string _url_url = string.Empty;
            string _url_fileType = string.Empty;

            downLoadFileInfo = new DownLoadFileInfo();

            try
            {
                //获取列表的数量 大于 0，表示开始进行统计
                if (this.dicTotalFileUrl.Count <= 0)
                {
                    // With nothing collected and the URL thread gone, there will never be work, so the
                    // finished marker is set here too.
                    if (this.threadGetImageUrl.ThreadState == System.Threading.ThreadState.Stopped)
                    {
                        this.iCurPage = int.MaxValue;
                    }
                    return false;
                }

                List<string> listTemp = new List<string>();

                // Taken in a fixed order; the other nested locks in this class also take the fail
                // lock before the saved lock, and new nesting should keep this order.
                lock (this.oDicTotalFileUrl)
                lock (this.oDicFailImage)
                lock (this.oDicSavedImage)
                lock (this.oDicHandleUrl)
                {
                    //获取 所有 http连接
                    foreach (var item in this.dicTotalFileUrl.Keys)
                    {
                        //从访问URL列表中选取出，未处理的列表
                        if (!this.dicSavedImage.ContainsKey(item)
                            && !this.dicFailImage.ContainsKey(item)
                            && !this.dicHandleUrl.ContainsKey(item))
                        {
                            listTemp.Add(item);
                        }
                    }
                }


                int iIndex;
                lock (this.someRandomItem)
                {
                    // A random pick spreads threads over different items; Next(0) returns 0, and
                    // the count check below then leaves isGet false.
                    iIndex = someRandomItem.Next(listTemp.Count);
                }
                string strKey = string.Empty;

                if (listTemp.Count != 0 && listTemp.Count > iIndex)
                {
                    strKey = listTemp[iIndex];

                    id = strKey;
                    lock (this.oDicTotalFileUrl)
                    {
                        _url_url = dicTotalFileUrl[strKey].url;
                        _url_fileType = dicTotalFileUrl[strKey].fileType;
                    }

                    downLoadFileInfo.url = _url_url;
                    downLoadFileInfo.fileType = _url_fileType;

                    isGet = true;
                }

                // Entries with a blank URL or type are not returned, so they stay pending.
                if (string.IsNullOrWhiteSpace(id)
                    || string.IsNullOrWhiteSpace(_url_url)
                    || string.IsNullOrWhiteSpace(_url_fileType))
                {
                    isGet = false;
                }
            }
            catch
            {
                isGet = false;
            }

            // Read outside the locks; a stopped collector with every item saved or failed is the
            // normal end of the run.
            if (this.threadGetImageUrl.ThreadState == System.Threading.ThreadState.Stopped
                && this.dicFailImage.Count + this.dicSavedImage.Count == this.dicTotalFileUrl.Count)
            {
                this.iCurPage = int.MaxValue; //记录下访问URL的状态，线程是否执行完毕
            }

            return isGet;
        }

        /// <summary>
        /// Loads a missing assembly from this assembly's Properties.Resources, using the simple
        /// name with dots changed to underscores as the resource name; e.g. 'Foo.Bar, Version=...'
        /// looks up Foo_Bar. Satellite resource requests return null, and so does a name with no
        /// matching resource.
        /// </summary>
        System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            string dllName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");

            dllName = dllName.Replace(".", "_");

            if (dllName.EndsWith("_resources")) return null;

            System.Resources.ResourceManager rm =
                new System.Resources.ResourceManager(this.GetType().Namespace + ".Properties.Resources",
                   System.Reflection.Assembly.GetExecutingAssembly());
            byte[] bytes = (byte[])rm.GetObject(dllName);

            return bytes == null ? null : System.Reflection.Assembly.Load(bytes);
        }

    }
}
