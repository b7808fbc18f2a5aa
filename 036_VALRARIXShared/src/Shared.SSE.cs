using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALRARIX
{
    public static partial class Shared
    {
        #region Push messages (server-sent events through the cloud)

        /// <summary>
        /// The cloud's web services, as CloudSql is pointed at them (CloudSqlMisc.CloudServer).
        /// </summary>
        private static string GetCloudServer()
        {
            return CloudSql.CloudSqlMisc.CloudServer ?? throw new InvalidOperationException("No cloud server is set");
        }

        /// <summary>
        /// Listens to the push messages of a site's channel. A broken stream is opened again.
        /// </summary>
        /// <param name="onMessage">Gets each message, or null for a sign of life of the stream; returns false to stop listening</param>
        /// <returns>A task that completes when onMessage returned false, and is cancelled by cancellationToken</returns>
        public static Task SubscribeSSEAsync(string siteID, string channel, Func<string, bool> onMessage, CancellationToken cancellationToken)
        {
            return SubscribeSSEAsync(siteID, channel, onMessage, null, cancellationToken);
        }

        /// <summary>
        /// Listens to the push messages of a site's channel.
        /// </summary>
        /// <param name="onMessage">Gets each message, or null for a sign of life of the stream; returns false to stop listening</param>
        /// <param name="onBreak">Called, after the returned task failed, when the stream broke; when null, the stream is opened again instead</param>
        /// <returns>A task that completes when onMessage returned false, and is cancelled by cancellationToken</returns>
        public static Task SubscribeSSEAsync(string siteID, string channel, Func<string, bool> onMessage, Action onBreak, CancellationToken cancellationToken)
        {
            if (siteID == null)
                throw new ArgumentNullException(nameof(siteID));
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));
            if (onMessage == null)
                throw new ArgumentNullException(nameof(onMessage));

            Task listening = ListenSSEAsync(siteID, channel, onMessage, onBreak == null, cancellationToken);
            if (onBreak != null)
                listening.ContinueWith(t => onBreak(), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            return listening;
        }

        private static async Task ListenSSEAsync(string siteID, string channel, Func<string, bool> onMessage, bool reopen, CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (!await ReadSSEStreamAsync(siteID, channel, onMessage, cancellationToken).ConfigureAwait(false))
                        return;
                    throw new IOException("The cloud's message stream ended");
                }
                catch (Exception x) when (x is WebException || x is IOException || x is ObjectDisposedException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!reopen)
                        throw;
                    LoggingNote(3, "SubscribeSSEAsync({0}): {1}; opening again", channel, x.Message);
                }
                await Task.Delay(5000, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads one event stream until onMessage returns false (then false) or the stream ends
        /// (then true).
        /// </summary>
        private static async Task<bool> ReadSSEStreamAsync(string siteID, string channel, Func<string, bool> onMessage, CancellationToken cancellationToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}cloud/Subscribe.php?site={1}&channel={2}", GetCloudServer(), Uri.EscapeDataString(siteID), Uri.EscapeDataString(channel)));
            request.Accept = "text/event-stream";
            request.AllowReadStreamBuffering = false;
            // A group of its own, so that the open stream takes none of the few connections that
            // other requests to the cloud share.
            request.ConnectionGroupName = "SSE " + siteID + " " + channel;
            request.Timeout = 30000;
            // The cloud sends a sign of life every 15 seconds.
            request.ReadWriteTimeout = 60000;
            using (cancellationToken.Register(request.Abort))
            using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                StringBuilder data = null;
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (line.Length == 0)
                    {
                        // An empty line ends an event.
                        if (data != null && !onMessage(data.ToString()))
                            return false;
                        data = null;
                    }
                    else if (line.StartsWith(":"))
                    {
                        if (!onMessage(null))
                            return false;
                    }
                    else if (line.StartsWith("data:"))
                    {
                        string value = line.Substring(5);
                        if (value.StartsWith(" "))
                            value = value.Substring(1);
                        if (data == null)
                            data = new StringBuilder(value);
                        else
                            data.Append('\n').Append(value);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                return true;
            }
        }

        /// <summary>
        /// Sends a push message to every listener of a site's channel.
        /// </summary>
        public static async Task SendNotifyBroadcastSSEAsync(string siteID, string channel, string message)
        {
            using (WebClient client = new WebClient())
            {
                NameValueCollection form = new NameValueCollection
                {
                    { "site", siteID },
                    { "channel", channel },
                    { "message", message },
                };
                await client.UploadValuesTaskAsync(GetCloudServer() + "cloud/Broadcast.php", "POST", form).ConfigureAwait(false);
            }
        }

        #endregion
    }
}
