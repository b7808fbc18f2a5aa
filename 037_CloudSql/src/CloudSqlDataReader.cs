using System;
using System.Collections.Generic;

namespace CloudSql {
	/// <summary>
	/// The rows of a statement's first result set, all read before the statement returned.
	/// </summary>
	public class CloudSqlDataReader {
		private readonly Dictionary<string, int> ordinals;
		private readonly List<object[]> rows;
		private int position = -1;

		internal CloudSqlDataReader(string[] columns, List<object[]> rows) {
			ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			for(int i = 0; i < columns.Length; ++i) {
				if(!ordinals.ContainsKey(columns[i])) {
					ordinals.Add(columns[i], i);
				}
			}
			this.rows = rows;
		}

		public bool Read() {
			if(position < rows.Count) {
				++position;
			}
			return position < rows.Count;
		}

		public object this[string column] {
			get {
				if(position < 0 || position >= rows.Count) {
					throw new InvalidOperationException("No current row");
				}
				if(!ordinals.TryGetValue(column, out int ordinal)) {
					throw new IndexOutOfRangeException(column);
				}
				return rows[position][ordinal];
			}
		}
	}
}
