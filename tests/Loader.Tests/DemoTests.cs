/*
 * Checks two sample types. LetSynchronized must hand values back first in, first out across
 * interleaved sets and gets, and a reader on an empty buffer must wait until a value arrives.
 * ThreadTest_B runs in an AppDomain of its own with console output captured, and must print its
 * opening line, its closing line and at least one worker line.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Loader.Common.DownLoader;
using Xunit;

namespace Loader.Tests
{
    public class DemoTests
    {
        [Fact]
        public void LetSynchronizedHandsValuesBackInOrderAcrossTheWrap()
        {
            var buffer = new LetSynchronized();
            buffer.setBuffer(1);
            buffer.setBuffer(2);
            buffer.setBuffer(3);
            Assert.Equal(1, buffer.getBuffer());
            buffer.setBuffer(4);
            Assert.Equal(2, buffer.getBuffer());
            Assert.Equal(3, buffer.getBuffer());
            Assert.Equal(4, buffer.getBuffer());

            // The reader starts on an empty buffer. The loop waits until the reader thread is
            // blocked or finished, so setBuffer(5) comes after the read has begun. The read must
            // then return 5 within five seconds.
            int read = 0;
            var reader = new Thread(() => read = buffer.getBuffer());
            reader.Start();
            while ((reader.ThreadState & (ThreadState.WaitSleepJoin | ThreadState.Stopped)) == 0) Thread.Sleep(10);
            buffer.setBuffer(5);
            Assert.True(reader.Join(5000));
            Assert.Equal(5, read);
        }

        /// <summary>Runs ThreadTest_B in an AppDomain of its own, whose unloading drops the items it
        /// queued, so that they neither slow nor print into the other tests.</summary>
        public class ThreadTestBRunner : MarshalByRefObject
        {
            private readonly StringWriter output = new StringWriter();

            public void Run()
            {
                // Console.Out belongs to this AppDomain, so only ThreadTest_B's printing is
                // captured. The writer is synchronized because worker threads may print
                // concurrently.
                Console.SetOut(TextWriter.Synchronized(output));
                new ThreadTest_B().Init();
            }

            public string Output { get { return output.ToString(); } }
        }

        [Fact]
        public void ThreadTestBPrintsItsLinesAndWorkers()
        {
            // Copying the current setup information lets the new domain find and load this test
            // assembly.
            AppDomain domain = AppDomain.CreateDomain("ThreadTest_B", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var runner = (ThreadTestBRunner)domain.CreateInstanceAndUnwrap(
                    typeof(ThreadTestBRunner).Assembly.FullName, typeof(ThreadTestBRunner).FullName);
                runner.Run();
                string text = runner.Output;
                Assert.StartsWith("Main thread does some work, then sleeps.", text);
                Assert.Contains("Main thread exits.", text);
                var worker = new Regex(@"^第\d+个线程，沉睡\d{1,3}毫秒\.$", RegexOptions.Multiline);
                // Worker lines may appear after Run returns, so the text is polled up to 100 times
                // at 100 ms (about ten seconds) before the final assertion.
                for (int i = 0; i < 100 && !worker.IsMatch(text); i++)
                {
                    Thread.Sleep(100);
                    text = runner.Output;
                }
                Assert.Matches(worker, text);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
