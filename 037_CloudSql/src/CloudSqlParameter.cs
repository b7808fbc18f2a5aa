using System;
using System.Collections.Generic;
using System.Data;

namespace CloudSql {
	public class CloudSqlParameter {
		internal readonly string Name;
		internal readonly CloudSqlDbType DbType;
		internal readonly int Size;

		public object Value { get; set; }
		public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

		/// <param name="name">The name used in the statement, starting with '@'</param>
		public CloudSqlParameter(string name, CloudSqlDbType type, int size) {
			Name = name ?? throw new ArgumentNullException(nameof(name));
			DbType = type;
			Size = size;
		}

		internal bool IsOutput => Direction == ParameterDirection.Output || Direction == ParameterDirection.InputOutput || Direction == ParameterDirection.ReturnValue;

		/// <summary>
		/// Gives a value read back from the server the .NET type that the parameter's type stands
		/// for. NULL stays DBNull.Value.
		/// </summary>
		internal object FromServer(object value) {
			if(value == null || value == DBNull.Value) {
				return DBNull.Value;
			}
			switch(DbType) {
				case CloudSqlDbType.Byte:
					return Convert.ToSByte(value);
				case CloudSqlDbType.UByte:
					return Convert.ToByte(value);
				case CloudSqlDbType.Int32:
					return Convert.ToInt32(value);
				case CloudSqlDbType.Int64:
					return Convert.ToInt64(value);
				case CloudSqlDbType.VarChar:
					return value is byte[] text ? System.Text.Encoding.UTF8.GetString(text) : Convert.ToString(value);
				default:
					return value is string s ? System.Text.Encoding.UTF8.GetBytes(s) : value;
			}
		}
	}

	public class CloudSqlParameterCollection {
		private readonly List<CloudSqlParameter> list = new List<CloudSqlParameter>();

		public void Add(CloudSqlParameter parameter) {
			lock(list) {
				list.Add(parameter);
			}
		}
		public void AddRange(CloudSqlParameter[] parameters) {
			lock(list) {
				list.AddRange(parameters);
			}
		}
		public void Clear() {
			lock(list) {
				list.Clear();
			}
		}
		public bool Remove(CloudSqlParameter parameter) {
			lock(list) {
				return list.Remove(parameter);
			}
		}
		public CloudSqlParameter[] ToArray() {
			lock(list) {
				return list.ToArray();
			}
		}
	}
}
