/*
 * Runs Loader.exe end to end, each test in a fresh folder and mostly through a StandIn server.
 * Each test checks the exit code, the printed text, files under Cache and Log, and the requests
 * the server logged. The main test expects the sample blog's seven files to be saved and one URL
 * to land in the NG log. It then reruns to show that only the failed URL is requested again. Other
 * tests cover running without arguments, running without Newtonsoft.Json.dll beside the exe, and
 * blogs whose reads fail or return an error page.
 */
using System.IO;
using System.Linq;
using TumblrDownLoadImage;
using Xunit;

namespace Loader.Tests
{
    public class ProgramTests
    {
        private const string Blog = "sampleblog";

        // Saved name in Cache\Tumblr\sampleblog => the stand-in's file it must hold.
        private static readonly string[][] Expected =
        {
            new[] { "newest_1280.jpg", "media.tumblr.com/newest_1280.jpg" },
            new[] { "set_a_1280.jpg", "media.tumblr.com/set_a_1280.jpg" },
            new[] { "set_b_400.png", "media.tumblr.com/set_b_400.png" },
            new[] { "body_1.gif", "media.tumblr.com/body_1.gif" },
            new[] { "body_2.gif", "media.tumblr.com/body_2.gif" },
            new[] { "body_3.gif", "media.tumblr.com/body_3.gif" },
            new[] { "tumblr_clip1.mp4", "vt.tumblr.com/tumblr_clip1" },
        };

        /// <summary>
        /// The test expects this URL to fail: it must appear in the NG log, and it is the only file
        /// requested again on the rerun.
        /// </summary>
        private const string Absent = "http://media.tumblr.com/missing_500.jpg";

        [Fact]
        public void NoArgumentPrintsUsageAndExits()
        {
            int exitCode;
            // No server is started and the port is 0, so no proxy is set for this run.
            string output = LoaderRun.Loader(LoaderRun.NewFolder("Loader.exe", "Newtonsoft.Json.dll"), "", 0, out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("请输入Tumblr的二级域名。", output);
            Assert.Contains("参数说明  [必填]参数1: 博客名", output);
        }

        [Fact]
        public void DownloadsEveryFileOfTheBlogAndSkipsThemOnARerun()
        {
            string dir = LoaderRun.NewFolder("Loader.exe", "Newtonsoft.Json.dll");
            using (var standIn = new StandIn())
            {
                int exitCode;
                string output = LoaderRun.Loader(dir, Blog + " 4", standIn.Port, out exitCode);

                Assert.Equal(0, exitCode);
                Assert.Contains("当前博客下最大页数为：5", output);
                Assert.EndsWith(">>>>>>OK<<<<<<<", output.Trim());
                AssertSavedFiles(dir);
                // Single() requires exactly one NG log and one OK log for the blog. The NG log
                // must key the failed URL by its MD5 hash followed by ==>.
                string ngLog = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "Log", Blog), "NG_*.log").Single());
                Assert.Contains(Md5Helper.MD5(Absent) + "==>", ngLog);
                Assert.Equal(7, File.ReadAllLines(Directory.GetFiles(Path.Combine(dir, "Log", Blog), "OK_*.log").Single()).Count(l => l.StartsWith("http://")));
                // The server's stdout must hold a statistics report naming this blog with a page
                // count of 5.
                Assert.Contains("_BlogName=sampleblog _MaxPage=5", standIn.Printed);
                // A file named _.sampleblog must be left in Cache/_Temp after the run.
                Assert.True(File.Exists(Path.Combine(dir, "Cache", "_Temp", "_." + Blog)));

                // Counting first lets Skip pick out only the rerun's requests.
                int before = standIn.Requests.Count;
                output = LoaderRun.Loader(dir, Blog + " 4", standIn.Port, out exitCode);

                Assert.Equal(0, exitCode);
                Assert.EndsWith(">>>>>>OK<<<<<<<", output.Trim());
                AssertSavedFiles(dir);
                // Every GET of the rerun must be for the absent URL. Files already saved are not
                // fetched again, while the failed one is tried anew.
                var fetched = standIn.Requests.Skip(before).Where(r => r.Contains("\"GET ")).ToList();
                Assert.NotEmpty(fetched);
                Assert.All(fetched, r => Assert.Contains(Absent, r));
            }
        }

        [Fact]
        public void LoaderAloneCarriesNewtonsoftJson()
        {
            // Only Loader.exe is copied, so the run passes only if Newtonsoft.Json resolves
            // without the dll beside the exe.
            string dir = LoaderRun.NewFolder("Loader.exe");
            using (var standIn = new StandIn())
            {
                int exitCode;
                string output = LoaderRun.Loader(dir, Blog + " 4", standIn.Port, out exitCode);

                Assert.Equal(0, exitCode);
                Assert.EndsWith(">>>>>>OK<<<<<<<", output.Trim());
                AssertSavedFiles(dir);
            }
        }

        // noblog is not found; closedblog answers its post count request with an error page.
        [Theory]
        [InlineData("noblog")]
        [InlineData("closedblog")]
        public void BlogThatCannotBeReadEndsAfterItsRetries(string blog)
        {
            string dir = LoaderRun.NewFolder("Loader.exe", "Newtonsoft.Json.dll");
            using (var standIn = new StandIn())
            {
                int exitCode;
                string output = LoaderRun.Loader(dir, blog + " 4", standIn.Port, out exitCode);

                Assert.Equal(0, exitCode);
                Assert.Contains("当前博客不能访问", output);
                // The server must log exactly 11 requests to this blog's /api/read/json. No
                // statistics report or cache folder may follow.
                Assert.Equal(11, standIn.Requests.Count(r => r.Contains(blog + ".tumblr.com/api/read/json")));
                Assert.DoesNotContain("_BlogName", standIn.Printed);
                Assert.False(Directory.Exists(Path.Combine(dir, "Cache", "Tumblr", blog)));
            }
        }

        [Fact]
        public void PageAnsweredWithAnErrorPageYieldsNoFiles()
        {
            string dir = LoaderRun.NewFolder("Loader.exe", "Newtonsoft.Json.dll");
            using (var standIn = new StandIn())
            {
                int exitCode;
                string output = LoaderRun.Loader(dir, "brokenblog 4", standIn.Port, out exitCode);

                Assert.Equal(0, exitCode);
                // The blog reports a page count of 1, but its page is an error, so no cache folder
                // for it may be created.
                Assert.Contains("_BlogName=brokenblog _MaxPage=1", standIn.Printed);
                Assert.EndsWith(">>>>>>OK<<<<<<<", output.Trim());
                Assert.False(Directory.Exists(Path.Combine(dir, "Cache", "Tumblr", "brokenblog")));
            }
        }

        private static void AssertSavedFiles(string dir)
        {
            // First compares the sorted file names as a set, then checks each saved file byte for
            // byte against its source under stubs/sample. The last Expected entry shows a URL
            // whose name has no extension being saved with .mp4 appended.
            string saved = Path.Combine(dir, "Cache", "Tumblr", Blog);
            Assert.Equal(Expected.Select(e => e[0]).OrderBy(n => n),
                         Directory.GetFiles(saved).Select(Path.GetFileName).OrderBy(n => n));
            foreach (string[] e in Expected)
            {
                Assert.Equal(File.ReadAllBytes(LoaderRun.RepoPath("stubs", "sample", e[1])),
                             File.ReadAllBytes(Path.Combine(saved, e[0])));
            }
        }
    }
}
