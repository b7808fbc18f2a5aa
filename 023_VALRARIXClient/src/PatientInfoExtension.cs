using System;
using BobsMethods;
using DeviceInterfaces;

namespace VALRARIX.Client
{
	/// <summary>
	/// Writes and reads the patient details blob (version 0) kept in [Patient].[Details] and
	/// [Test].[PatientDetails] and sent to the cloud. The layout is the one the server writes for
	/// scheduled patients and reads back from uploaded tests: version byte, first name, last name,
	/// birth date ticks, then gender, height, weight, race, pack years and smoking status as
	/// nullable values. Cloud.cs reads the first four to build the identity hash.
	/// </summary>
	public static class PatientInfoExtension
	{
		private const byte VERSION = 0;

		public static void UnfillPatientParameters(PatientInfo patient, BlobWriter writer)
		{
			writer.Write(VERSION);
			// Names are never null in the blob; a missing name is written empty and read back
			// as null.
			writer.Write(patient.FirstName ?? string.Empty);
			writer.Write(patient.LastName ?? string.Empty);
			writer.Write(patient.BirthDate.Ticks);
			writer.WriteNullable((byte?)patient.Gender);
			// Height (cm) and weight (kg) are kept as whole numbers.
			writer.WriteNullable(patient.Height.HasValue ? (short?)Math.Round(patient.Height.Value) : null);
			writer.WriteNullable(patient.WeightKG.HasValue ? (short?)Math.Round(patient.WeightKG.Value) : null);
			writer.WriteNullable((byte?)patient.Race);
			writer.WriteNullable(patient.PackYears);
			writer.WriteNullable((byte?)patient.SmokingStatus);
		}

		public static void FillPatientParameters(PatientInfo patient, BlobReader reader)
		{
			reader.ReadByte(); // version
			patient.FirstName = reader.ReadString();
			if (patient.FirstName.Length == 0)
				patient.FirstName = null;
			patient.LastName = reader.ReadString();
			if (patient.LastName.Length == 0)
				patient.LastName = null;
			patient.BirthDate = new DateTime(reader.ReadInt64());
			patient.Gender = (SexEnum?)reader.ReadNullableByte();
			patient.Height = reader.ReadNullableInt16();
			patient.WeightKG = reader.ReadNullableInt16();
			patient.Race = (NationalityEnum?)reader.ReadNullableByte();
			patient.PackYears = reader.ReadNullableInt32();
			patient.SmokingStatus = (SmokingEnum?)reader.ReadNullableByte();
		}
	}
}
