using NUnit.Framework;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace UnitTestSpec
{
    /// <summary>
    /// Push messages through the cloud stand-in (stubs/cloud, started by .ci/run; CLOUDSQL_SERVER
    /// points at it), as the client (023) sends them and the server (010) waits for them.
    /// </summary>
    class CloudSSETest
    {
        [Test]
        public async Task Broadcast_ReachesTheSubscriberOfThatSitesChannelOnly()
        {
            string site = "s" + Guid.NewGuid().ToString("N").Substring(0, 12), otherSite = site + "x";
            var received = new BlockingCollection<string>();
            var otherReceived = new BlockingCollection<string>();
            var opened = new SemaphoreSlim(0);
            using (var cts = new CancellationTokenSource())
            {
                // A null message is the stream's sign of life: the subscription is open.
                Func<string, bool> Listener(BlockingCollection<string> into) => message =>
                {
                    if (message == null)
                        opened.Release();
                    else
                        into.Add(message);
                    return message != "importReady E7 ECG";
                };
                Task waiting = VALRARIX.Shared.SubscribeSSEAsync(site, "E7", Listener(received), cts.Token);
                Task otherWaiting = VALRARIX.Shared.SubscribeSSEAsync(otherSite, "E7", Listener(otherReceived), cts.Token);
                Assert.IsTrue(await opened.WaitAsync(10000) && await opened.WaitAsync(10000));

                await VALRARIX.Shared.SendNotifyBroadcastSSEAsync(site, "E7", "importReady E7 ECG");

                Assert.IsTrue(received.TryTake(out string message, 10000));
                Assert.AreEqual("importReady E7 ECG", message);
                // The callback's false ends the wait as done, as 010 EMRIntegration expects.
                Assert.IsTrue(waiting.Wait(5000));
                Assert.AreEqual(TaskStatus.RanToCompletion, waiting.Status);
                Assert.IsFalse(otherReceived.TryTake(out _, 500));

                cts.Cancel();
                Assert.Throws<AggregateException>(() => otherWaiting.Wait(5000));
                Assert.AreEqual(TaskStatus.Canceled, otherWaiting.Status);
            }
        }
    }
}
