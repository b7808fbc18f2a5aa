using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CloudSql {
	public static class CloudSqlMisc {
		/// <summary>
		/// The name of the setting (environment variable, else appSettings key of the program's
		/// .config) that holds the base address of the cloud's web services.
		/// </summary>
		internal const string SERVER_SETTING = "CLOUDSQL_SERVER";

		/// <summary>
		/// The base address of the cloud's web services, ending in "/"; null when not set.
		/// </summary>
		public static string CloudServer {
			get {
				string server = CloudSqlEngine.GetSetting(SERVER_SETTING);
				if(server != null && !server.EndsWith("/")) {
					server += "/";
				}
				return server;
			}
		}

		/// <summary>
		/// When set, every statement sent is noted in CloudSql.log in this folder.
		/// </summary>
		public static string DiagnosticOutputDirectory { get; set; }

		private static readonly Regex rgxProcedureName = new Regex(@"^\s*`?(\w+)`?\s*;?\s*$");
		/// <summary>
		/// A bare procedure name becomes "CALL `Name`(@first, @second, ...);" with the parameters
		/// in the order given; anything else is taken as the statement itself.
		/// </summary>
		private static string ToStatement(string procedureOrSql, CloudSqlParameter[] parameters) {
			Match match = rgxProcedureName.Match(procedureOrSql);
			if(!match.Success) {
				return procedureOrSql;
			}
			string[] names = new string[parameters.Length];
			for(int i = 0; i < parameters.Length; ++i) {
				names[i] = parameters[i].Name;
			}
			return string.Format("CALL `{0}`({1});", match.Groups[1].Value, string.Join(", ", names));
		}

		private static CloudSqlCommand MakeCommand(string procedureOrSql, CloudSqlConnection connection, CloudSqlParameter[] parameters) {
			CloudSqlCommand command = new CloudSqlCommand(connection ?? new CloudSqlConnection()) { CommandText = ToStatement(procedureOrSql, parameters) };
			command.Parameters.AddRange(parameters);
			return command;
		}

		public static int OpenNonQuery(string procedureOrSql, CloudSqlConnection connection, params CloudSqlParameter[] parameters) {
			return MakeCommand(procedureOrSql, connection, parameters).ExecuteNonQuery();
		}
		public static Task<int> OpenNonQueryAsync(string procedureOrSql, CloudSqlConnection connection, params CloudSqlParameter[] parameters) {
			return MakeCommand(procedureOrSql, connection, parameters).ExecuteNonQueryAsync();
		}
		public static CloudSqlDataReader OpenRecordSet(string procedureOrSql, CloudSqlConnection connection, params CloudSqlParameter[] parameters) {
			return MakeCommand(procedureOrSql, connection, parameters).ExecuteReader();
		}
		public static object OpenScalar(string procedureOrSql, CloudSqlConnection connection, params CloudSqlParameter[] parameters) {
			return MakeCommand(procedureOrSql, connection, parameters).ExecuteScalar();
		}
		public static Task<object> OpenScalarAsync(string procedureOrSql, CloudSqlConnection connection, params CloudSqlParameter[] parameters) {
			return MakeCommand(procedureOrSql, connection, parameters).ExecuteScalarAsync();
		}

		/// <summary>
		/// GETs a page of the cloud's web services; throws WebException (or TimeoutException).
		/// </summary>
		private static async Task<string> GetPageAsync(string url, int timeout) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = timeout;
			Task<WebResponse> responding = request.GetResponseAsync();
			if(await Task.WhenAny(responding, Task.Delay(timeout)).ConfigureAwait(false) != responding) {
				request.Abort();
				throw new TimeoutException("The cloud server didn't answer within " + timeout + " ms");
			}
			using(WebResponse response = await responding.ConfigureAwait(false))
			using(StreamReader reader = new StreamReader(response.GetResponseStream())) {
				return await reader.ReadToEndAsync().ConfigureAwait(false);
			}
		}

		private static string ServerPath(string serverPath) {
			string server = serverPath ?? CloudServer;
			if(server == null) {
				throw new InvalidOperationException("No cloud server is set (" + SERVER_SETTING + ")");
			}
			return server.EndsWith("/") ? server : server + "/";
		}

		/// <summary>
		/// Encrypts data (e.g. a new site key) with the cloud server's RSA public key (OAEP
		/// padding), so that only the cloud can read it.
		/// </summary>
		/// <param name="serverPath">The cloud's base address, or null for CloudServer</param>
		/// <exception cref="CloudSqlException">The key couldn't be had or used</exception>
		public static async Task<byte[]> RSAEncryptBytesAsync(string serverPath, byte[] data) {
			try {
				string keyXml = await GetPageAsync(ServerPath(serverPath) + "cloud/GetPublicKey.php", 30000).ConfigureAwait(false);
				using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
					rsa.FromXmlString(keyXml);
					return rsa.Encrypt(data, true);
				}
			} catch(Exception x) when(x is WebException || x is TimeoutException || x is InvalidOperationException || x is CryptographicException || x is System.Xml.XmlException || x is IOException) {
				throw new CloudSqlException("Could not encrypt with the cloud's key: " + x.Message, x);
			}
		}

		/// <summary>
		/// True when the cloud server answers within the given time.
		/// </summary>
		/// <param name="serverPath">The cloud's base address, or null for CloudServer</param>
		public static async Task<bool> IsConnectionActiveAsync(int timeout, string serverPath = null) {
			try {
				await GetPageAsync(ServerPath(serverPath), timeout).ConfigureAwait(false);
				return true;
			} catch(WebException x) when(x.Response != null) {
				// The server answered, if only with an error status.
				x.Response.Dispose();
				return true;
			} catch(Exception x) when(x is WebException || x is TimeoutException || x is InvalidOperationException || x is IOException) {
				return false;
			}
		}

		/// <summary>
		/// Checks the cloud's web services and its database.
		/// </summary>
		/// <returns>null when both answer, else what is wrong, for the user</returns>
		public static async Task<string> CheckConnectionsAsync() {
			if(!await IsConnectionActiveAsync(10000).ConfigureAwait(false)) {
				return "Couldn't reach the cloud";
			}
			try {
				await new CloudSqlConnection().OpenAsync().ConfigureAwait(false);
			} catch(CloudSqlException) {
				return "Couldn't connect to the cloud database";
			}
			return null;
		}

		/// <summary>
		/// True when the cloud's web services can be found at the given base address.
		/// </summary>
		/// <param name="serverPath">The cloud's base address, or null for CloudServer</param>
		/// <param name="ex">Set to what went wrong when false is returned</param>
		public static bool IsValidServerPath(string serverPath, ref Exception ex) {
			try {
				GetPageAsync(ServerPath(serverPath) + "cloud/", 30000).GetAwaiter().GetResult();
				return true;
			} catch(Exception x) when(x is WebException || x is TimeoutException || x is InvalidOperationException || x is IOException || x is UriFormatException) {
				ex = x;
				return false;
			}
		}
	}
}
