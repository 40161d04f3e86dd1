/*
 * Queues 10,000 work items on the thread pool, each sleeping a random delay under one second
 * before printing its index and delay. Init does not wait for them; it sleeps one second and
 * returns.
 */
using System;
using System.Threading;

namespace Loader.Common.DownLoader
{
    public class ThreadTest_B
    {
        public void Init()
        {
            ThreadPool.SetMaxThreads(1000, 50);
            for (int i = 0; i < 10000; i++)
                ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), i);
            Console.WriteLine("Main thread does some work, then sleeps.");
            Thread.Sleep(1000);
            Console.WriteLine("Main thread exits.");
        }

        private static void ThreadProc(Object stateInfo)
        {
            // Items that start in the same millisecond get the same seed, and so the same delay.
            Random intRand = new Random(DateTime.Now.Millisecond);
            int intSleep = intRand.Next(1000);
            Thread.Sleep(intSleep);
            Console.WriteLine("第{1}个线程，沉睡{0}毫秒.", intSleep, stateInfo);

        }

    }
}
