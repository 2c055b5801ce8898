/*
 * Checks that MessageQueue returns events in order with their data, gives null after its timeout
 * when empty, and wakes a waiting Dequeue when another thread enqueues. Also checks that a stopped
 * RetryTimer never calls back and that a running one calls release and then expired exactly once.
 */
using System.Collections.Generic;
using System.Threading;
using Brimeto.LocationService.Svc.WinDesk;
using Xunit;

public class WorkerTests
{
    [Fact]
    public void QueueGivesEventsBackInOrderAndNullWhenEmpty()
    {
        MessageQueue<int> queue = new MessageQueue<int>();
        queue.Enqueue(1);
        queue.Enqueue(2, "data");
        QueuedEvent<int> first = queue.Dequeue(0);
        QueuedEvent<int> second = queue.Dequeue(0);
        Assert.Equal(1, first.GetEventId());
        Assert.Null(first.GetData());
        Assert.Equal(2, second.GetEventId());
        Assert.Equal("data", second.GetData());
        // The queue is empty, so this waits about 100 ms and returns null.
        Assert.Null(queue.Dequeue(100));
    }

    [Fact]
    public void QueueWakesAWaitingWorker()
    {
        MessageQueue<int> queue = new MessageQueue<int>();
        // The Pulse in Enqueue wakes the waiting Dequeue long before its 5 s limit.
        new Thread(() => { Thread.Sleep(100); queue.Enqueue(7); }).Start();
        Assert.Equal(7, queue.Dequeue(5000).GetEventId());
    }

    [Fact]
    public void StoppedTimerNeverCallsBackAndRunningTimerExpiresOnce()
    {
        int stoppedCalls = 0;
        RetryTimer stopped = RetryTimer.Create(50, () => stoppedCalls++, () => stoppedCalls++);
        // The timer is stopped before its 50 ms delay passes.
        stopped.Stop();

        // Like the service's response timer, release stops the timer that is calling it.
        List<string> calls = new List<string>();
        RetryTimer running = null;
        running = RetryTimer.Create(50, () => { calls.Add("release"); running.Stop(); }, () => calls.Add("expired"));

        // 400 ms is eight times the delay, enough time for a second callback to show up if one
        // were made.
        Thread.Sleep(400);
        Assert.Equal(0, stoppedCalls);
        Assert.Equal(new[] { "release", "expired" }, calls);
    }
}
