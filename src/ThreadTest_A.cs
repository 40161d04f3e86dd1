/*
 * A demo of a bounded producer and consumer. One producer thread writes 1 to 500 into a three-slot
 * ring buffer while a consumer thread reads 500 values back, each pausing a random time under a
 * second per step. LetSynchronized guards the buffer with its own monitor. A writer waits when all
 * slots are full and a reader waits when none is filled, and each pulses after its change to wake
 * the other. The equal loop counts let both threads finish.
 */
using System;
using System.Threading;

/// <summary>
/// 实现生产者、消费者问题的程序，在一个小应用程序中使用多线程、
/// 线程同步和同步、共享的方法
/// </summary>
public class LetSynchronized
{
    /// <summary>
    /// A ring buffer of three slots. The -1 only marks slots never written; bufferCount, not the
    /// stored value, decides which slots hold data.
    /// </summary>
    private int[] buffer = { -1, -1, -1 };
    private int bufferCount = 0, readLocation = 0, writeLocation = 0;

    public LetSynchronized() { }

    // 使用线程同步等对存取缓冲区的操作进行控制
    public int getBuffer()
    {
        int readValue;
        lock (this)
        {
            if (bufferCount == 0)
            {
                Console.WriteLine("缓冲区无数据,消费者无法读取");
                Monitor.Wait(this);
            }
            readValue = buffer[readLocation];
            bufferCount--;
            // Example: after reading slot 2 of 3, readLocation wraps to (2+1)%3 = 0. The pulse
            // wakes a producer that is waiting on a full buffer.
            readLocation = (readLocation + 1) % buffer.Length; Monitor.Pulse(this);
        }
        return readValue;
    }

    // 使用同步机制控制向缓冲区写入生成器生成的数据的操作
    public void setBuffer(int writeValue)
    {
        lock (this)
        {
            if (bufferCount == buffer.Length)
            {
                Console.WriteLine("缓冲区已满!");
                Monitor.Wait(this);
            }
            buffer[writeLocation] = writeValue;
            bufferCount++;
            writeLocation = (writeLocation + 1) % buffer.Length;
            Monitor.Pulse(this);
        }
    }
}

// 生成器生成1-500的数字
public class Producer
{
    private LetSynchronized shared;
    public Producer(LetSynchronized sharedLocation)
    {
        shared = sharedLocation;
    }
    public void produce()
    {
        for (int count = 1; count <= 500; count++)
        {
            Random intRand = new Random(DateTime.Now.Millisecond);
            int intSleep = intRand.Next(1000);
            Thread.Sleep(intSleep);
            shared.setBuffer(count);
            Console.WriteLine("生产者向缓冲区中写入 " + count);
        }
        string prodName = Thread.CurrentThread.Name;
        Console.WriteLine(prodName + "done producing");
    }
}

// 消费者循环生成数字
public class Consumer
{
    private LetSynchronized shared;
    private int value;
    public Consumer(LetSynchronized sharedLocation)
    {
        shared = sharedLocation;
    }
    public void consume()
    {
        for (int count = 1; count <= 500; count++)
        {
            Random intRand = new Random(DateTime.Now.Millisecond);
            int intSleep = intRand.Next(1000);
            Thread.Sleep(intSleep);
            value = shared.getBuffer();
            Console.WriteLine("消费者从缓冲中读取了数据 " + value);                
        }
        string conName = Thread.CurrentThread.Name;
        Console.WriteLine(conName + "done consuming");
    }
}

// 实例化生产者和消费者并创建两者各自的线程
public class ThreadTest_A
{
    /// <summary>
    /// Both threads share one buffer instance. They are foreground threads, so the process keeps
    /// running until both loops end, even though Init returns at once.
    /// </summary>
    public void Init()
    {
        LetSynchronized buffer = new LetSynchronized();
        Producer prod = new Producer(buffer);
        Consumer con = new Consumer(buffer);
        Thread producerTh = new Thread(new ThreadStart(prod.produce));
        producerTh.Name = "生产者";
        Thread consumerTh = new Thread(new ThreadStart(con.consume));
        consumerTh.Name = "消费者";
        producerTh.Start();
        consumerTh.Start();
    }

}
