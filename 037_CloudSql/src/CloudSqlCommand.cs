using System.Threading.Tasks;

namespace CloudSql {
	/// <summary>
	/// A statement for the cloud: "CALL `Procedure`(@a, @b);", "SELECT `Function`(@a);" or any
	/// other SQL. The text and the parameter values are taken when an Execute call starts, so the
	/// command may be changed and run again before an earlier call has finished. Every result is
	/// read whole, and output parameters are filled, before a call returns.
	/// </summary>
	public class CloudSqlCommand {
		public CloudSqlConnection Connection { get; set; }
		public string CommandText { get; set; }
		public CloudSqlParameterCollection Parameters { get; } = new CloudSqlParameterCollection();

		public CloudSqlCommand() { }
		public CloudSqlCommand(CloudSqlConnection connection) {
			Connection = connection;
		}

		public int ExecuteNonQuery() {
			return ExecuteNonQueryAsync().GetAwaiter().GetResult();
		}
		public async Task<int> ExecuteNonQueryAsync() {
			return (await CloudSqlEngine.ExecuteAsync(CommandText, Parameters.ToArray(), CloudSqlEngine.Kind.NonQuery).ConfigureAwait(false)).RowsAffected;
		}

		public CloudSqlDataReader ExecuteReader() {
			return ExecuteReaderAsync().GetAwaiter().GetResult();
		}
		public async Task<CloudSqlDataReader> ExecuteReaderAsync() {
			return (await CloudSqlEngine.ExecuteAsync(CommandText, Parameters.ToArray(), CloudSqlEngine.Kind.Reader).ConfigureAwait(false)).Reader;
		}

		public object ExecuteScalar() {
			return ExecuteScalarAsync().GetAwaiter().GetResult();
		}
		public async Task<object> ExecuteScalarAsync() {
			return (await CloudSqlEngine.ExecuteAsync(CommandText, Parameters.ToArray(), CloudSqlEngine.Kind.Scalar).ConfigureAwait(false)).Scalar;
		}
	}
}
