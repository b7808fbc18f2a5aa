/*
 * Base for objects that add storage behaviour to a wrapped PatientInfo. Subclasses implement JSON
 * output, save, delete, archive and the two Populate overloads, while this class keeps a numeric
 * view of Instance.ID, an archive date and a saved flag; archived state is derived from whether
 * that date is set.
 */
using System;
using System.Data.SQLite;
using System.Security.Cryptography;
using DeviceInterfaces;

namespace VALRARIX.Client
{
	public abstract class PatientInfoExtensionInfo<T> where T: PatientInfo {
		public readonly T Instance;
		private DateTime? _DateArchived;
		private bool _IsSaved;

		protected PatientInfoExtensionInfo(T instance) {
			Instance = instance;
		}

		public abstract string ToJSON();

		public abstract void Save(SQLiteCommand cmdSite, RijndaelManaged rij);

		public abstract void Delete(SQLiteCommand cmdSite);

		protected internal abstract void Populate(SQLiteCommand cmdSite, RijndaelManaged rij);

		protected internal abstract void Populate(SQLiteDataReader rstData, SQLiteCommand cmdSite, RijndaelManaged rij);

		public abstract void SetArchiveFlag(DateTime? archiveDate, SQLiteCommand cmdSite);

		/// <summary>
		/// An ID that is null or not a whole number, such as "abc", reads as -1.
		/// </summary>
		public long GetNumericID() {
			if(long.TryParse(Instance.ID, out long numericID))
				return numericID;
			return -1;
		}

		/// <summary>
		/// -1 is handled as the reverse case: it clears Instance.ID to null instead of storing
		/// "-1".
		/// </summary>
		public void SetNumericID(long value) {
			if(value != -1)
				Instance.ID = value.ToString();
			else
				Instance.ID = null;
		}

		public DateTime? GetDateArchived() {
			return _DateArchived;
		}

		public void SetDateArchived(DateTime? value) {
			_DateArchived = value;
		}

		public bool GetIsArchived() {
			return GetDateArchived().HasValue;
		}

		protected void SetIsArchived(bool value) {
			if(value)
				SetDateArchived(DateTime.UtcNow);
			else
				SetDateArchived(null);
		}

		public bool GetSaved() {
			return _IsSaved;
		}

		public void SetSaved() {
			_IsSaved = true;
		}
	}
}
