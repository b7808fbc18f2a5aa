using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using BobsMethods;
using DeviceInterfaces;

namespace VALRARIX.Client
{
	internal class SpirometryTestExtensionInfo
	{
		public int? DateOffset;

		public FileHeaderInformation FileHeader;

		internal class FileHeaderInformation
		{
			/// <summary>
			/// Copy of the patient and session details written at the start of every test file, so
			/// a file can be identified without the database.
			/// </summary>
			public readonly long PatientID;
			public readonly long? CloudID;
			public readonly string EMRID, EMRSoftware, FirstName, LastName;
			public readonly DateTime BirthDate, SessionDateTime;
			public readonly string DeviceSoftware;

			public FileHeaderInformation(long patientID, long? cloudID, string emrID, string emrSoftware,
				string firstName, string lastName, DateTime birthDate, DateTime sessionDateTime,
				string deviceSoftware)
			{
				this.PatientID = patientID;
				this.CloudID = cloudID;
				this.EMRID = emrID;
				this.EMRSoftware = emrSoftware;
				this.FirstName = firstName;
				this.LastName = lastName;
				this.BirthDate = birthDate;
				this.SessionDateTime = sessionDateTime;
				this.DeviceSoftware = deviceSoftware;
			}

			public FileHeaderInformation(BlobReader fileIn) {
				this.PatientID = fileIn.ReadInt64();
				this.CloudID = fileIn.ReadNullableInt64();
				this.EMRID = fileIn.ReadNullableString();
				this.EMRSoftware = fileIn.ReadNullableString();
				this.FirstName = fileIn.ReadNullableString();
				this.LastName = fileIn.ReadNullableString();
				this.BirthDate = new DateTime(fileIn.ReadInt64());
				// The session time is read back as UTC, while the birth date keeps an unspecified
				// kind.
				this.SessionDateTime = new DateTime(fileIn.ReadInt64(), DateTimeKind.Utc);
				// DeviceSoftware is written without a null marker, so it must never be null.
				this.DeviceSoftware = fileIn.ReadString();
			}

			public override string ToString() {
				var sb = new System.Text.StringBuilder();
				sb.AppendLine($"PatientID: {PatientID}");
				sb.AppendLine($"CloudID: {CloudID}");
				sb.AppendLine($"EMRID: {EMRID}");
				sb.AppendLine($"EMRSoftware: {EMRSoftware}");
				sb.AppendLine($"FirstName: {FirstName}");
				sb.AppendLine($"LastName: {LastName}");
				sb.AppendLine($"BirthDate: {BirthDate}");
				sb.AppendLine($"SessionDateTime: {SessionDateTime}");
				sb.Append($"DeviceSoftware: {DeviceSoftware}");
				return sb.ToString();
			}

			public void WriteToFile(BlobWriter fileOut) {
				fileOut.Write(this.PatientID);
				fileOut.WriteNullable(this.CloudID);
				fileOut.WriteNullable(this.EMRID);
				fileOut.WriteNullable(this.EMRSoftware);
				fileOut.WriteNullable(this.FirstName);
				fileOut.WriteNullable(this.LastName);
				fileOut.Write(this.BirthDate.Ticks);
				fileOut.Write(this.SessionDateTime.Ticks);
				fileOut.Write(this.DeviceSoftware);
			}

			/// <summary>
			/// Compares DateTime values by ticks only, so a difference in kind alone still counts
			/// as equal.
			/// </summary>
			public override bool Equals(object obj) {
				var other = obj as FileHeaderInformation;
				if(other == null)
					return false;
				return this.PatientID == other.PatientID
					&& this.CloudID == other.CloudID
					&& this.EMRID == other.EMRID
					&& this.EMRSoftware == other.EMRSoftware
					&& this.FirstName == other.FirstName
					&& this.LastName == other.LastName
					&& this.BirthDate == other.BirthDate
					&& this.SessionDateTime == other.SessionDateTime
					&& this.DeviceSoftware == other.DeviceSoftware;
			}

			private static int GetHashCodeOrZero(object obj) => (obj == null) ? 0 : obj.GetHashCode();

			public override int GetHashCode() =>
				this.GetType().GetHashCode()
				^ this.PatientID.GetHashCode()
				^ GetHashCodeOrZero(this.CloudID)
				^ GetHashCodeOrZero(this.EMRID)
				^ GetHashCodeOrZero(this.EMRSoftware)
				^ GetHashCodeOrZero(this.FirstName)
				^ GetHashCodeOrZero(this.LastName)
				^ this.BirthDate.GetHashCode()
				^ this.SessionDateTime.GetHashCode()
				^ this.DeviceSoftware.GetHashCode();
		}
	}

	public static class SpirometryTestExtension
	{
		/// <summary>
		/// Creates the extension entry on first use; the map holds tests by reference and is never
		/// trimmed here.
		/// </summary>
		private static SpirometryTestExtensionInfo ExtendIfNeeded(SpirometryTest test) {
			if(!ExtensionMapping.TryGetValue(test, out SpirometryTestExtensionInfo extInfo)) {
				extInfo = new SpirometryTestExtensionInfo();
				ExtensionMapping.Add(test, extInfo);
			}
			return extInfo;
		}

		/// <summary>Gets the offset that was applied to the UTC date/time of when the test was performed to be the
		/// date/time of when the device that generated the test was set to. The Time-Of-Day of the test is not
		/// affected, only the Date.</summary>
		/// <returns>Gets the number of hours to add to the UTC date/time of this test to render the correct
		/// device date/time. UTC time assumes midnight at the start of 0001-01-01. Also known as the "test date
		/// offset".</returns>
		public static int GetDateOffset(this SpirometryTest test) {
			if(test == null)
				throw new ArgumentNullException(nameof(test));
			if(test.TestDate == DateTime.MinValue)
				throw new ArgumentException("The TestDate property must be set", nameof(test));

			SpirometryTestExtensionInfo extInfo = ExtendIfNeeded(test);
			// The offset is worked out once from the test date and then kept, so later changes to
			// the system's offset do not alter it.
			if(extInfo.DateOffset == null)
				extInfo.DateOffset = Shared.GetDateTimeOffset(test.TestDate);
			return extInfo.DateOffset.Value;
		}

		/// <summary>Sets the offset that was applied to the UTC date/time of when the test was performed to be the
		/// date/time of when the device that generated the test was set to. The Time-Of-Day of the test is not
		/// affected, only the Date.</summary>
		/// <param name="dateOffset">The number of hours to add to the UTC date/time of this test to render the
		/// correct device date/time. 0 uses the offset that is currently set with Windows. UTC time assumes midnight
		/// at the start of 0001-01-01. Also known as the "test date offset".</param>
		public static void SetDateOffset(this SpirometryTest test, int dateOffset) {
			if(test == null)
				throw new ArgumentNullException(nameof(test));
			if(test.TestDate == DateTime.MinValue)
				throw new ArgumentException("The TestDate property must be set", nameof(test));

			// 0 is read as "use the system offset", so a true offset of zero cannot be stored as
			// such.
			if(dateOffset == 0)
				dateOffset = Shared.GetDateTimeOffset(test.TestDate);

			ExtendIfNeeded(test).DateOffset = dateOffset;
		}

		private static void PopulateFromFileHeader(this SpirometryTest test, BlobReader fileIn) {
			ExtendIfNeeded(test).FileHeader = new SpirometryTestExtensionInfo.FileHeaderInformation(fileIn);
		}

		private static void SaveFileHeader(this SpirometryTest test, BlobWriter fileOut) {
			SpirometryTestExtensionInfo extInfo = ExtendIfNeeded(test);
			// A header read from a file is kept as is; a new one is built from the session only
			// when none was loaded.
			if(extInfo.FileHeader == null) {
				Patient patient = TestExtension.GetPatient(test.Session);
				extInfo.FileHeader = new SpirometryTestExtensionInfo.FileHeaderInformation(
					TestExtension.GetNumericID(test.Session), patient.CloudID, patient.EMRID, patient.EMRSoftware,
					test.Session.FirstName, test.Session.LastName, test.Session.BirthDate,
					test.Session.TestDateTime, test.Session.Software.ID);
			}

			extInfo.FileHeader.WriteToFile(fileOut);
		}

		public static string GetFileHeaderString(this SpirometryTest test) {
			// Throws when no header has been read or written for this test yet.
			return ExtendIfNeeded(test).FileHeader.ToString();
		}

		public static void WriteAsFile(this SpirometryTest test, Stream outputStream) {
			if(test == null)
				throw new ArgumentNullException(nameof(test));
			if(outputStream == null)
				throw new ArgumentNullException(nameof(outputStream));

			// Specification of version 0 of a VALRARIX .ST file
			// 0 is the version of this file, in order to be backwards compatable as versions are iterated.
			outputStream.WriteByte(0);

			// Yes; we could just use strings, but several fields are numeric and we don't want the file to balloon.
			using(BlobWriter fileOut = new BlobWriter(6, outputStream, new System.Text.UTF8Encoding(false, true),
				true))
			{
				// Size: 39+cb(EMRID)+cb(EMRSoft)+cb(FirstName)+cb(LastName)+cb(DevSoft)
				test.SaveFileHeader(fileOut);
				// Date
				fileOut.Write(test.TestDate.Ticks);
				// The offset is an int, written as four bytes, and read back by ReadInt32.
				fileOut.Write(test.GetDateOffset());
				// Type
				fileOut.Write((byte)test.Type);
				fileOut.Write(test.Position == SpirometryTestPositionEnum.Post);
				// The sequence number is stored in one byte, so numbers above 255 are cut down
				// when written.
				fileOut.Write((byte)test.TestSequenceNumber);

				// This is stored under Details, and the stuff after it is the same.
				fileOut.Write(test.ToBinary());
			}
		}

		public static byte[] WriteAsFile(this SpirometryTest test) {
			using(var stream = new MemoryStream()) {
				test.WriteAsFile(stream);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// The file is read as plain first and, on any failure, from the start again through
		/// decryption with the default key.
		/// </summary>
		public static void PopulateFromFile(this SpirometryTest test, Stream inputStream) {
			if(test == null)
				throw new ArgumentNullException(nameof(test));
			if(inputStream == null)
				throw new ArgumentNullException(nameof(inputStream));

			// First we attempt to read without any encryption, then try the DefKey as a fallback.

			long startPos = inputStream.Position;
			using(RijndaelManaged defRij = BobsMethods.Misc.GetRijndael(Shared.GetKey())) {
				for(int tryCount = 0; tryCount < 2; tryCount++) {
					try {
						// ReadByte gives -1 at end of stream, so a negative version means an empty
						// file.
						int version = inputStream.ReadByte();
						if(version > 0)
							throw new NotImplementedException($"The version of the ST file is {version}, which has"
								+ " not been implemented here.");
						else if(version < 0)
							throw new InvalidOperationException("The file didn't have a version (the file is empty)");

						using(BlobReader fileIn = new BlobReader(6, inputStream,
							new System.Text.UTF8Encoding(false, true), true))
						{
							test.PopulateFromFileHeader(fileIn);
							test.TestDate = new DateTime(fileIn.ReadInt64(), DateTimeKind.Utc);
							test.SetDateOffset(fileIn.ReadInt32());
							test.Type = (SpirometryTestTypeEnum)fileIn.ReadByte();
							test.Position = fileIn.ReadBoolean() ? SpirometryTestPositionEnum.Post
								: SpirometryTestPositionEnum.Pre;
							test.TestSequenceNumber = fileIn.ReadByte();

							test.PopulateFromBinary(fileIn.ReadBytes());
						}

						break;
					} catch {
						// On the second failure the error is passed on, so a file that cannot be
						// read either way is reported to the caller.
						if(tryCount == 0) {
							inputStream.Seek(startPos, SeekOrigin.Begin);
							inputStream = IVCryptoStream.CreateReadDecryptionStream(inputStream, defRij, false);
						}
						else
							throw;
					} finally {
						// Closing after the second try also closes the stream the decryption
						// wrapper sits on.
						if(tryCount == 1)
							inputStream.Close();
					}
				}
			}
		}

		public static void PopulateFromFile(this SpirometryTest test, byte[] fileContent) {
			using(var stream = new MemoryStream(fileContent)) {
				test.PopulateFromFile(stream);
			}
		}

		[Obsolete("Use PopulateFromFile instead. Will be removed after everyone is using SpirometryTest test-files.")]
		public static void Populate(this SpirometryTest test, Spirometry session, SQLiteDataReader reader,
			RijndaelManaged rij)
		{
			if(reader == null)
				throw new ArgumentNullException(nameof(reader));
			if(rij == null)
				throw new ArgumentNullException(nameof(rij));

			test.Session = session
				?? throw new ArgumentNullException(nameof(session));

			// Dates in the older table are stored without a kind and are taken as UTC.
			test.TestDate = DateTime.SpecifyKind((DateTime)reader["Date"], DateTimeKind.Utc);
			test.SetDateOffset((int)reader["DateOffset"]);
			test.Type = (SpirometryTestTypeEnum)(byte)reader["Type"];
			test.Position = (SpirometryTestPositionEnum)(byte)reader["Position"];
			test.TestSequenceNumber = (byte)reader["SequenceNumber"];

			// This is stored under Details, and the stuff after it is the same.
			test.FillDetailsBytes((byte[])reader["Details"], rij);

			if(!reader["Graph"].Equals(DBNull.Value))
				test.GraphData = Misc.Decrypt((byte[])reader["Graph"], rij);
			else
				test.GraphData = null;

			if(!reader["ExtraDetails"].Equals(DBNull.Value))
				test.SetExtraDetails(Misc.Decrypt((byte[])reader["ExtraDetails"], rij));
			else
				test.SetExtraDetails(null);
		}

		[Obsolete("Will be removed after everyone is using SpirometryTest test-files")]
		public static void FillDetailsBytes(this SpirometryTest test, byte[] dataBlob, RijndaelManaged rij) {
			dataBlob = Misc.Decrypt(dataBlob, rij);
			using(var mem = new MemoryStream(dataBlob))
			using(BlobReader subR = new BlobReader(31, mem, System.Text.Encoding.UTF8, false)) {
				// Skips the leading byte of the older detail record before its fields.
				subR.ReadByte();
				test.FVC = subR.ReadNullableSingle();
				test.SVC = subR.ReadNullableSingle();
				test.FEV1 = subR.ReadNullableSingle();
				test.FEV05 = subR.ReadNullableSingle();
				test.FEV3 = subR.ReadNullableSingle();
				test.FEV6 = subR.ReadNullableSingle();
				test.FEF25 = subR.ReadNullableSingle();
				test.FEF50 = subR.ReadNullableSingle();
				test.FEF75 = subR.ReadNullableSingle();
				test.FEF25_75 = subR.ReadNullableSingle();
				test.FIF50 = subR.ReadNullableSingle();
				test.FIF25_75 = subR.ReadNullableSingle();
				test.FIF2_1_2 = subR.ReadNullableSingle();
				test.FIVC = subR.ReadNullableSingle();
				test.FIV05 = subR.ReadNullableSingle();
				test.FIV1 = subR.ReadNullableSingle();
				test.FIV3 = subR.ReadNullableSingle();
				test.PEFR = subR.ReadNullableSingle();
				test.PEFT = subR.ReadNullableSingle();
				test.PIFR = subR.ReadNullableSingle();
				test.FET = subR.ReadNullableSingle();
				test.EOTV = subR.ReadNullableSingle();
				test.EXT_VOL = subR.ReadNullableSingle();
				test.RR = subR.ReadNullableSingle();
				test.MVV = subR.ReadNullableSingle();
				test.MTV = subR.ReadNullableSingle();
				test.BTPS = subR.ReadNullableSingle();
				test.PhysicianName = subR.ReadNullableString();
				// MouthpieceID has no null marker in the older record, unlike the name before it.
				test.MouthpieceID = subR.ReadString();
				test.SamplesPerSecond = subR.ReadNullableInt32();
				test.Temperature = subR.ReadNullableSingle();
				test.O2Saturation = subR.ReadNullableSingle();
			}
		}

		internal static Dictionary<SpirometryTest, SpirometryTestExtensionInfo> ExtensionMapping
			= new Dictionary<SpirometryTest, SpirometryTestExtensionInfo>(BobsMethods.ReferenceEqualityComparer
				.Instance);
	}
}
