// Stands in for the VALRARIX cloud's web services (not its database, which is MariaDB loaded
// with ../schema.sql): push messages by site and channel as server-sent events, version
// information and packages for the updater (019), error report upload, and the server's RSA
// public key for CloudSqlMisc.RSAEncryptBytesAsync. It also sends the push messages that the
// database's procedures queue in its PushMessage table (e.g. "cloudSync" to a client device
// that a test was scheduled on).
//
//   mono CloudStandIn.exe <prefix, e.g. http://127.0.0.1:8471/> <data folder>
//
//   GET  cloud/                              answers, so the server path can be checked
//   GET  cloud/Subscribe.php?site=S&channel=C   event stream ("data: <message>" per message)
//   POST cloud/Broadcast.php                 site, channel, message: sent to that channel's subscribers
//   POST cloud/GetVersionInformation.php     program, device: "true,<url>,<version>" for the newest
//                                            <data>/updates/<program>/<name>_<a.b.c.d>.exe, else "false,<why>"
//   GET  cloud/updates/<program>/<file>      the package (Range requests answered)
//   POST cloud/ReportError.php               the report is kept in <data>/errors/
//   GET  cloud/GetPublicKey.php              RSAKeyValue XML of the key kept in <data>/cloud-key.xml
// The database (for the queued push messages) is the one CloudSql's settings point at.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using CloudSql;

namespace CloudStandIn {
	public static class Program {
		private class Subscriber {
			public string Site;
			public string Channel;
			public Stream Stream;
			// One writer at a time for each stream.
			public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
		}

		private static readonly List<Subscriber> Subscribers = new List<Subscriber>();
		private static string DataFolder;
		private static string PublicKeyXml;
		private static int ReportCount = 0;

		public static int Main(string[] args) {
			if(args.Length != 2) {
				Console.Error.WriteLine("usage: CloudStandIn.exe <prefix, e.g. http://127.0.0.1:8471/> <data folder>");
				return 2;
			}
			DataFolder = args[1];
			Directory.CreateDirectory(DataFolder);
			PublicKeyXml = LoadKey(Path.Combine(DataFolder, "cloud-key.xml"));

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
			listener.Start();
			Console.WriteLine("Cloud stand-in listening on {0}", args[0]);

			Task.Run(SendQueuedMessagesAsync);
			Task.Run(KeepAliveAsync);
			while(true) {
				HttpListenerContext context = listener.GetContext();
				Task.Run(() => HandleAsync(context));
			}
		}

		private static string LoadKey(string path) {
			using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
				if(File.Exists(path)) {
					rsa.FromXmlString(File.ReadAllText(path));
				} else {
					File.WriteAllText(path, rsa.ToXmlString(true));
				}
				return rsa.ToXmlString(false);
			}
		}

		private static async Task HandleAsync(HttpListenerContext context) {
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			try {
				string path = request.Url.AbsolutePath.TrimStart('/');
				if(path == "" || path == "cloud" || path == "cloud/") {
					await ReplyAsync(response, 200, "VALRARIX cloud stand-in");
				} else if(path == "cloud/Subscribe.php" && request.HttpMethod == "GET") {
					await SubscribeAsync(request, response);
				} else if(path == "cloud/Broadcast.php" && request.HttpMethod == "POST") {
					Dictionary<string, string> form = ReadForm(request);
					int count = await BroadcastAsync(Get(form, "site"), Get(form, "channel"), Get(form, "message"));
					await ReplyAsync(response, 200, count.ToString());
				} else if(path == "cloud/GetVersionInformation.php" && request.HttpMethod == "POST") {
					await ReplyAsync(response, 200, VersionInformation(request, ReadForm(request)));
				} else if(path.StartsWith("cloud/updates/") && request.HttpMethod == "GET") {
					await SendPackageAsync(request, response, path.Substring("cloud/updates/".Length));
				} else if(path == "cloud/ReportError.php" && request.HttpMethod == "POST") {
					string folder = Path.Combine(DataFolder, "errors");
					Directory.CreateDirectory(folder);
					string file = Path.Combine(folder, string.Format("{0:yyyyMMdd-HHmmss-fff}-{1}.txt", DateTime.UtcNow, Interlocked.Increment(ref ReportCount)));
					using(FileStream output = File.Create(file)) {
						await request.InputStream.CopyToAsync(output);
					}
					await ReplyAsync(response, 200, "true");
				} else if(path == "cloud/GetPublicKey.php" && request.HttpMethod == "GET") {
					await ReplyAsync(response, 200, PublicKeyXml);
				} else {
					await ReplyAsync(response, 404, "Not found");
				}
			} catch(Exception x) when(x is IOException || x is HttpListenerException || x is ObjectDisposedException) {
				// The caller went away.
			} catch(Exception x) {
				Console.Error.WriteLine(x);
				try {
					await ReplyAsync(response, 500, x.Message);
				} catch(Exception) {
				}
			}
		}

		private static async Task ReplyAsync(HttpListenerResponse response, int status, string text) {
			byte[] body = Encoding.UTF8.GetBytes(text);
			response.StatusCode = status;
			response.ContentType = "text/plain; charset=utf-8";
			response.ContentLength64 = body.Length;
			await response.OutputStream.WriteAsync(body, 0, body.Length);
			response.Close();
		}

		private static Dictionary<string, string> ReadForm(HttpListenerRequest request) {
			string text;
			using(StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
				text = reader.ReadToEnd();
			}
			return ParsePairs(text);
		}

		private static Dictionary<string, string> ParsePairs(string text) {
			Dictionary<string, string> pairs = new Dictionary<string, string>();
			foreach(string pair in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
				int equals = pair.IndexOf('=');
				string name = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)).Replace('+', ' '));
				pairs[name] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
			}
			return pairs;
		}

		private static string Get(Dictionary<string, string> pairs, string name) {
			if(!pairs.TryGetValue(name, out string value) || value.Length == 0) {
				throw new ArgumentException("'" + name + "' is missing");
			}
			return value;
		}

		#region Push messages
		/// <summary>
		/// Keeps the response open and writes each message of the site's channel to it, until the
		/// subscriber goes away.
		/// </summary>
		private static async Task SubscribeAsync(HttpListenerRequest request, HttpListenerResponse response) {
			Dictionary<string, string> query = ParsePairs(request.Url.Query);
			Subscriber subscriber = new Subscriber { Site = Get(query, "site"), Channel = Get(query, "channel"), Stream = response.OutputStream };
			response.StatusCode = 200;
			response.ContentType = "text/event-stream";
			response.SendChunked = true;
			response.Headers.Add("Cache-Control", "no-cache");
			if(await WriteAsync(subscriber, ": subscribed\n\n")) {
				lock(Subscribers) {
					Subscribers.Add(subscriber);
				}
			}
		}

		private static async Task<bool> WriteAsync(Subscriber subscriber, string text) {
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			await subscriber.Gate.WaitAsync();
			try {
				await subscriber.Stream.WriteAsync(bytes, 0, bytes.Length);
				await subscriber.Stream.FlushAsync();
				return true;
			} catch(Exception x) when(x is IOException || x is HttpListenerException || x is ObjectDisposedException || x is InvalidOperationException) {
				lock(Subscribers) {
					Subscribers.Remove(subscriber);
				}
				return false;
			} finally {
				subscriber.Gate.Release();
			}
		}

		private static async Task<int> BroadcastAsync(string site, string channel, string message) {
			Subscriber[] receivers;
			lock(Subscribers) {
				receivers = Subscribers.Where(s => string.Equals(s.Site, site, StringComparison.OrdinalIgnoreCase) && s.Channel == channel).ToArray();
			}
			string text = string.Join("", message.Replace("\r", "").Split('\n').Select(line => "data: " + line + "\n")) + "\n";
			int count = 0;
			foreach(Subscriber receiver in receivers) {
				if(await WriteAsync(receiver, text)) {
					++count;
				}
			}
			Console.WriteLine("{0} -> {1}/{2}: {3}", count, site, channel, message);
			return count;
		}

		/// <summary>
		/// A comment every 15 seconds, so that gone subscribers are noticed and dropped.
		/// </summary>
		private static async Task KeepAliveAsync() {
			while(true) {
				await Task.Delay(15000);
				Subscriber[] all;
				lock(Subscribers) {
					all = Subscribers.ToArray();
				}
				foreach(Subscriber subscriber in all) {
					await WriteAsync(subscriber, ": keep-alive\n\n");
				}
			}
		}

		/// <summary>
		/// Sends the messages that the database's procedures queued, twice a second.
		/// </summary>
		private static async Task SendQueuedMessagesAsync() {
			string lastError = null;
			while(true) {
				await Task.Delay(500);
				try {
					CloudSqlCommand command = new CloudSqlCommand(new CloudSqlConnection()) { CommandText = "SELECT `ID`, `SiteID`, `Channel`, `Message` FROM `PushMessage` ORDER BY `ID`;" };
					CloudSqlDataReader reader = await command.ExecuteReaderAsync();
					long? last = null;
					while(reader.Read()) {
						last = (long)reader["ID"];
						await BroadcastAsync((string)reader["SiteID"], (string)reader["Channel"], (string)reader["Message"]);
					}
					if(last != null) {
						command.CommandText = "DELETE FROM `PushMessage` WHERE `ID` <= @Last;";
						command.Parameters.Add(new CloudSqlParameter("@Last", CloudSqlDbType.Int64, 8) { Value = last.Value });
						await command.ExecuteNonQueryAsync();
					}
					lastError = null;
				} catch(CloudSqlException x) {
					if(x.Message != lastError) {
						Console.Error.WriteLine("Queued push messages: {0}", x.Message);
						lastError = x.Message;
					}
				}
			}
		}
		#endregion

		#region Updates
		private static readonly Regex rgxPackage = new Regex(@"_(\d+\.\d+\.\d+\.\d+)\.exe$", RegexOptions.IgnoreCase);

		private static string VersionInformation(HttpListenerRequest request, Dictionary<string, string> form) {
			string program = Get(form, "program");
			Get(form, "device");
			string folder = Path.Combine(DataFolder, "updates", Path.GetFileName(program));
			if(!Directory.Exists(folder)) {
				return "false,No update is available";
			}
			var newest = Directory.GetFiles(folder)
				.Select(file => new { File = Path.GetFileName(file), Match = rgxPackage.Match(file) })
				.Where(p => p.Match.Success)
				.OrderByDescending(p => new Version(p.Match.Groups[1].Value))
				.FirstOrDefault();
			if(newest == null) {
				return "false,No update is available";
			}
			string baseAddress = request.Url.GetLeftPart(UriPartial.Authority) + "/";
			return string.Format("true,{0}cloud/updates/{1}/{2},{3}", baseAddress, Uri.EscapeDataString(Path.GetFileName(program)), Uri.EscapeDataString(newest.File), newest.Match.Groups[1].Value);
		}

		private static readonly Regex rgxRange = new Regex(@"^bytes=(\d+)-$");

		private static async Task SendPackageAsync(HttpListenerRequest request, HttpListenerResponse response, string relative) {
			string[] parts = relative.Split('/').Select(Uri.UnescapeDataString).ToArray();
			string file = parts.Length == 2 ? Path.Combine(DataFolder, "updates", Path.GetFileName(parts[0]), Path.GetFileName(parts[1])) : null;
			if(file == null || !File.Exists(file)) {
				await ReplyAsync(response, 404, "Not found");
				return;
			}
			using(FileStream input = File.OpenRead(file)) {
				long start = 0;
				Match range = rgxRange.Match(request.Headers["Range"] ?? "");
				if(range.Success && long.Parse(range.Groups[1].Value) < input.Length) {
					start = long.Parse(range.Groups[1].Value);
					response.StatusCode = 206;
					response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", start, input.Length - 1, input.Length));
				} else {
					response.StatusCode = 200;
				}
				response.ContentType = "application/octet-stream";
				response.ContentLength64 = input.Length - start;
				input.Seek(start, SeekOrigin.Begin);
				await input.CopyToAsync(response.OutputStream);
			}
			response.Close();
		}
		#endregion
	}
}
