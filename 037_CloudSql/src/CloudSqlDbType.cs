namespace CloudSql {
	/// <summary>
	/// The column types a parameter is declared with. The type decides what .NET type an output
	/// value is given back as (Byte as sbyte, UByte as byte, Int32 as int, Int64 as long, the
	/// binary types as byte[], VarChar as string). Str, Int1 and Int8 are other names of VarChar,
	/// Byte and Int64.
	/// </summary>
	public enum CloudSqlDbType {
		VarChar,
		Str = VarChar,
		Binary,
		VarBinary,
		Blob,
		MediumBlob,
		LongBlob,
		Byte,
		Int1 = Byte,
		UByte,
		Int32,
		Int64,
		Int8 = Int64,
	}
}
