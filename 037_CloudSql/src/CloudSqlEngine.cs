using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using MySqlConnector;

namespace CloudSql {
	/// <summary>
	/// Runs statements on the cloud's MySQL/MariaDB server through MySqlConnector.
	/// </summary>
	internal static class CloudSqlEngine {
		/// <summary>
		/// The name of the setting (environment variable, else appSettings key of the program's
		/// .config) that holds the cloud database's connection string: server, port, user,
		/// password and database.
		/// </summary>
		internal const string CONNECTION_SETTING = "CLOUDSQL_CONNECTION";

		internal enum Kind {
			NonQuery,
			Reader,
			Scalar,
		}

		internal class Result {
			public int RowsAffected;
			public CloudSqlDataReader Reader;
			public object Scalar;
		}

		private class Snapshot {
			public CloudSqlParameter Parameter;
			public object Value;
			public string Variable;
		}

		// Strings, quoted names and comments are skipped; what is left of the form @Name is a
		// parameter (or a user variable when no parameter has that name).
		private static readonly Regex rgxToken = new Regex(@"'(?:[^'\\]|\\.|'')*'|""(?:[^""\\]|\\.|"""")*""|`[^`]*`|--[^\n]*|#[^\n]*|/\*.*?\*/|@@\w+|@\w+", RegexOptions.Singleline);

		internal static string GetSetting(string name) {
			string value = Environment.GetEnvironmentVariable(name);
			if(string.IsNullOrWhiteSpace(value)) {
				try {
					value = ConfigurationManager.AppSettings[name];
				} catch(ConfigurationErrorsException) {
					value = null;
				}
			}
			return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
		}

		private static string _ConnectionString = null;
		private static string ConnectionString {
			get {
				if(_ConnectionString == null) {
					string setting = GetSetting(CONNECTION_SETTING);
					if(setting == null) {
						throw new CloudSqlException("Could not create connection: no cloud database is set (" + CONNECTION_SETTING + ")");
					}
					MySqlConnectionStringBuilder builder;
					try {
						builder = new MySqlConnectionStringBuilder(setting);
					} catch(ArgumentException x) {
						throw new CloudSqlException("Could not create connection: " + CONNECTION_SETTING + " is no valid connection string", x);
					}
					// Callers cast TINYINT to sbyte and byte, and output parameters travel in
					// user variables.
					builder.AllowUserVariables = true;
					builder.TreatTinyAsBoolean = false;
					builder.GuidFormat = MySqlGuidFormat.None;
					_ConnectionString = builder.ConnectionString;
				}
				return _ConnectionString;
			}
		}

		internal static async Task<MySqlConnection> ConnectAsync() {
			MySqlConnection connection = new MySqlConnection(ConnectionString);
			try {
				await connection.OpenAsync().ConfigureAwait(false);
				return connection;
			} catch(Exception x) when(x is MySqlException || x is InvalidOperationException || x is TimeoutException || x is System.Net.Sockets.SocketException) {
				connection.Dispose();
				throw new CloudSqlException("Could not create connection: " + x.Message, x);
			}
		}

		/// <summary>
		/// Takes the text and the parameter values now, then runs the statement.
		/// </summary>
		internal static Task<Result> ExecuteAsync(string commandText, CloudSqlParameter[] parameters, Kind kind) {
			if(string.IsNullOrWhiteSpace(commandText)) {
				throw new InvalidOperationException("CommandText must be set");
			}
			Dictionary<string, Snapshot> used = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);
			foreach(CloudSqlParameter parameter in parameters) {
				string name = parameter.Name.TrimStart('@');
				if(!used.ContainsKey(name)) {
					used.Add(name, new Snapshot { Parameter = parameter, Value = parameter.Value ?? DBNull.Value });
				}
			}
			// Output parameters are passed as user variables, set before and read after the
			// statement.
			List<Snapshot> outputs = new List<Snapshot>();
			string text = rgxToken.Replace(commandText, match => {
				if(!match.Value.StartsWith("@") || match.Value.StartsWith("@@") || !used.TryGetValue(match.Value.Substring(1), out Snapshot snapshot) || !snapshot.Parameter.IsOutput) {
					return match.Value;
				}
				if(snapshot.Variable == null) {
					snapshot.Variable = "@__CloudSqlOutput" + outputs.Count;
					outputs.Add(snapshot);
				}
				return snapshot.Variable;
			});
			return RunAsync(commandText, text, used, outputs, kind);
		}

		private static async Task<Result> RunAsync(string commandText, string text, Dictionary<string, Snapshot> used, List<Snapshot> outputs, Kind kind) {
			Stopwatch watch = Stopwatch.StartNew();
			Result result = new Result();
			try {
				using(MySqlConnection connection = await ConnectAsync().ConfigureAwait(false)) {
					if(outputs.Count > 0) {
						using(MySqlCommand setOutputs = new MySqlCommand(null, connection)) {
							StringBuilder sql = new StringBuilder("SET ");
							for(int i = 0; i < outputs.Count; ++i) {
								sql.Append(i == 0 ? "" : ", ").Append(outputs[i].Variable).Append(" = ");
								if(outputs[i].Parameter.Direction == ParameterDirection.InputOutput) {
									sql.Append("@__CloudSqlInput").Append(i);
									setOutputs.Parameters.AddWithValue("@__CloudSqlInput" + i, outputs[i].Value);
								} else {
									sql.Append("NULL");
								}
							}
							setOutputs.CommandText = sql.ToString();
							await setOutputs.ExecuteNonQueryAsync().ConfigureAwait(false);
						}
					}

					using(MySqlCommand command = new MySqlCommand(text, connection)) {
						foreach(KeyValuePair<string, Snapshot> input in used) {
							if(!input.Value.Parameter.IsOutput) {
								command.Parameters.AddWithValue("@" + input.Key, input.Value.Value);
							}
						}
						if(kind == Kind.NonQuery) {
							result.RowsAffected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
						} else {
							using(MySqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false)) {
								string[] columns = new string[reader.FieldCount];
								for(int i = 0; i < columns.Length; ++i) {
									columns[i] = reader.GetName(i);
								}
								List<object[]> rows = new List<object[]>();
								while(await reader.ReadAsync().ConfigureAwait(false)) {
									object[] row = new object[columns.Length];
									reader.GetValues(row);
									rows.Add(row);
								}
								while(await reader.NextResultAsync().ConfigureAwait(false)) {
								}
								result.RowsAffected = reader.RecordsAffected;
								result.Reader = new CloudSqlDataReader(columns, rows);
								result.Scalar = (rows.Count > 0 && columns.Length > 0) ? rows[0][0] : null;
							}
						}
					}

					if(outputs.Count > 0) {
						StringBuilder sql = new StringBuilder("SELECT ");
						for(int i = 0; i < outputs.Count; ++i) {
							sql.Append(i == 0 ? "" : ", ").Append(outputs[i].Variable);
						}
						using(MySqlCommand getOutputs = new MySqlCommand(sql.ToString(), connection))
						using(MySqlDataReader reader = await getOutputs.ExecuteReaderAsync().ConfigureAwait(false)) {
							await reader.ReadAsync().ConfigureAwait(false);
							for(int i = 0; i < outputs.Count; ++i) {
								outputs[i].Parameter.Value = outputs[i].Parameter.FromServer(reader.GetValue(i));
							}
						}
					}
				}
				Diagnose(commandText, watch, null);
				return result;
			} catch(MySqlException x) {
				Diagnose(commandText, watch, x);
				throw new CloudSqlException(x.Message, x);
			} catch(Exception x) {
				Diagnose(commandText, watch, x);
				throw;
			}
		}

		private static readonly object diagnosticLock = new object();
		/// <summary>
		/// Writes one line for each statement (its text, never its values) to CloudSql.log in
		/// CloudSqlMisc.DiagnosticOutputDirectory, when that is set.
		/// </summary>
		private static void Diagnose(string commandText, Stopwatch watch, Exception x) {
			string directory = CloudSqlMisc.DiagnosticOutputDirectory;
			if(directory == null) {
				return;
			}
			try {
				lock(diagnosticLock) {
					File.AppendAllText(Path.Combine(directory, "CloudSql.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1} ms\t{2}\t{3}{4}", DateTime.Now, watch.ElapsedMilliseconds, commandText.Replace('\n', ' ').Replace('\r', ' '), x == null ? "ok" : x.Message, Environment.NewLine));
				}
			} catch(IOException) {
			} catch(UnauthorizedAccessException) {
			}
		}
	}
}
