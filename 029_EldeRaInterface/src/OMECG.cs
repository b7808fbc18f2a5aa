/*
 * Represents an ECG record run through the shared EldeRa software. It supplies patient-field
 * validation limits, offers scp and pdf as export types, and stores a 3-page-PDF flag as extra
 * data. Populate takes the newer of the capture or review SCP file and rejects it if it was
 * written before EldeRa started, then fills the record from it. Perform and Review hand the record
 * to EldeRa.
 */
using DeviceInterfaces;
using System;
using System.IO;
using BobsMethods;
using SCPInterface;
using System.Text;

namespace EldeRaInterface {
	public class OMECG : ECG {
		private static readonly DateTime DOB_MINIMUM = new DateTime( 1900, 01, 01 );
		/// <summary>
		/// The lower bound is 1920-01-01, twenty years after DOB_MINIMUM. The upper bound is passed
		/// as a function returning DateTime.Today rather than a fixed date.
		/// </summary>
		private static readonly Limit<DateTime> _DOBLimit = new Limit<DateTime>( DOB_MINIMUM.AddYears( 20 ), () => DateTime.Today );
		private static readonly Limit<double> _HeightLimit = new Limit<double>( 145, 230 );
		private static readonly Limit<NationalityEnum> _RaceLimit = new Limit<NationalityEnum>( new[] { NationalityEnum.Asian, NationalityEnum.Black, NationalityEnum.Caucasian, NationalityEnum.Indian, NationalityEnum.MiddleEast, NationalityEnum.Oriental, NationalityEnum.Other } );
	
		/// <summary>
		/// Round-trips through GetExtraDetails and SetExtraDetails.
		/// </summary>
		public bool Is3PagePDF = false;

		protected override Limit<string> FirstNameValidation {
			get {
				return EldeRa.NAME_LIMIT;
			}
		}
		protected override Limit<string> LastNameValidation {
			get {
				return EldeRa.NAME_LIMIT;
			}
		}
		protected override Limit<double> HeightValidation {
			get {
				return _HeightLimit;
			}
		}
		protected override Limit<DateTime> BirthDateValidation {
			get {
				return _DOBLimit;
			}
		}
		protected override Limit<NationalityEnum> RaceValidation {
			get {
				return _RaceLimit;
			}
		}
		protected override Limit<SexEnum> GenderValidation {
			get {
				return PatientInfo.SPECIFIC_GENDER;
			}
		}

		private EldeRa _Software = null;
		public override DeviceSoftware Software {
			get {
				return _Software;
			}
		}
		public override bool CanReview {
			get {
				return true;
			}
		}

		public override string[] GetAvailableExportedFileTypes() {
			return new[] { "scp", "pdf" };
		}

		/// <summary>
		/// Every OMECG shares the single EldeRa instance, which must exist before
		/// construction.
		/// </summary>
		private void ConstructionHelper() {
			if( EldeRa.Instance == null ) throw new InvalidOperationException( "You need to create an instance of EldeRa before you can create OMECGs" );
			_Software = EldeRa.Instance;
		}
		public OMECG()
			: base() {
			ConstructionHelper();
		}

		public override void SetExtraDetails( byte[] serializedExtraData ) {
			using( var ms = new MemoryStream( serializedExtraData ) )
			using( BlobReader br = new BlobReader( 1, ms, Encoding.UTF8, false ) ) {
				// The leading byte matches the 0 written first by GetExtraDetails. It is skipped
				// so the reads stay in the same byte, then boolean order.
				br.ReadByte();
				Is3PagePDF = br.ReadBoolean();
			}
		}

		public override byte[] GetExtraDetails() {
			using( var ms = new MemoryStream() )
			using( var bw = new BlobWriter( 1, ms, Encoding.UTF8, false ) ) {
				bw.Write( (byte)0 );
				bw.Write( Is3PagePDF );
				return ms.ToArray();
			}
		}

		internal bool Populate() {
			string path;

			// When both files exist, the later write time wins. For example, capture at 10:00 and
			// review at 10:05 picks review. Equal times pick capture because the comparison is
			// strict.
			if( File.Exists( EldeRa.CAPTURE_SCP_PATH ) && File.Exists( EldeRa.REVIEW_SCP_PATH ) ) {
				if( File.GetLastWriteTimeUtc( EldeRa.CAPTURE_SCP_PATH ) < File.GetLastWriteTimeUtc( EldeRa.REVIEW_SCP_PATH ) ) path = EldeRa.REVIEW_SCP_PATH;
				else path = EldeRa.CAPTURE_SCP_PATH;

			} else {
				if( !File.Exists( EldeRa.CAPTURE_SCP_PATH ) && !File.Exists( EldeRa.REVIEW_SCP_PATH ) ) {
					Diagnostic.Log( "Couldn't populate ECG from non-existant scp file" );
					return false;

				} else if( File.Exists( EldeRa.CAPTURE_SCP_PATH ) ) path = EldeRa.CAPTURE_SCP_PATH;

				else path = EldeRa.REVIEW_SCP_PATH;
			}

			// A file written before EldeRa's start time is treated as stale.
			if( File.GetLastWriteTimeUtc( path ) < EldeRa.Instance._DateOfStart ) {
				Diagnostic.Log( $"SCP file ({Path.GetFileName( path )}) is out of date" );
				return false;
			}

			SCP scp;
			// The file can disappear between the existence checks and this read. Only
			// FileNotFoundException is caught, so other read errors propagate.
			try {
				scp = new SCP( path );
			}
			catch( FileNotFoundException ) {
				Diagnostic.Log( "Couldn't populate ECG from non-existant scp file" );
				return false;
			}

			this.PopulateFromSCP( scp );
			Comments = scp.EldeRa_Comments;

			return true;
		}

		public override bool Review() {
			Diagnostic.Log(  GetType().Name + ".Review()" );
			return ((EldeRa)this.Software).Review( this );
		}

		public override bool Perform() {
			Diagnostic.Log( GetType().Name + ".Perform()" );
			// Only a record in the Written state may be performed. Any other state throws.
			if( State != StateEnum.Written ) throw new InvalidOperationException( $"Cannot perform an {GetType().Name} if it has already been performed." );
			return ((EldeRa)this.Software).PerformTest( this );
		}
	}
}
