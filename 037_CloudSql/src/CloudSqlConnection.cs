using System;
using System.Threading.Tasks;

using MySqlConnector;

namespace CloudSql {
	/// <summary>
	/// A link to the cloud database. Each statement runs on a pooled server connection of its
	/// own, so one command may run several statements at once; Open only checks that the server
	/// can be reached.
	/// </summary>
	public class CloudSqlConnection {
		/// <exception cref="CloudSqlException">"Could not create connection: ..."</exception>
		public void Open() {
			OpenAsync().GetAwaiter().GetResult();
		}

		/// <exception cref="CloudSqlException">"Could not create connection: ..."</exception>
		public async Task OpenAsync() {
			using(MySqlConnection connection = await CloudSqlEngine.ConnectAsync().ConfigureAwait(false)) {
			}
		}

		/// <summary>
		/// Nothing stays open between statements, so there is nothing to close.
		/// </summary>
		public void Close() {
		}
	}
}
