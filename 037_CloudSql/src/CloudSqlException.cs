using System;

namespace CloudSql {
	/// <summary>
	/// Every failure of a cloud call: the server's own message (e.g. a foreign key or unknown
	/// routine error) or "Could not create connection: ..." when the server can't be reached.
	/// </summary>
	public class CloudSqlException : Exception {
		public CloudSqlException(string message) : base(message) { }
		public CloudSqlException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// The short text to show a user for a failure, looking through AggregateExceptions and
		/// inner exceptions for the cloud's own message.
		/// </summary>
		public static string Distill(Exception ex) {
			if(ex == null) {
				return null;
			}
			if(ex is AggregateException aggregate) {
				aggregate = aggregate.Flatten();
				if(aggregate.InnerExceptions.Count > 0) {
					return Distill(aggregate.InnerExceptions[0]);
				}
			}
			for(Exception x = ex; x != null; x = x.InnerException) {
				if(x is CloudSqlException) {
					return x.Message;
				}
			}
			Exception innermost = ex;
			while(innermost.InnerException != null) {
				innermost = innermost.InnerException;
			}
			return innermost.Message;
		}
	}
}
