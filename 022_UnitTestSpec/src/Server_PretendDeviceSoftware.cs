/*
 * Supplies a minimal device that offers only spirometry, reports itself installed but never open,
 * and creates PretendSpirometry tests. Those tests need PretendDevice.Instance to be non-null when
 * constructed, and they return it as their Software.
 */
using DeviceInterfaces;
using System;

namespace UnitTestSpec
{
	class PretendDevice  : DeviceSoftware
	{
		private readonly TestTypeEnum[] _TestTypes = new[] { TestTypeEnum.Spirometry };
		public override string Name => "Pretend";
		public override string ID => "Pretend";
		public override string Vendor => "Weltedex";
		public override string Version => "1.0.0.0";

		public PretendDevice(string prefix, string? diagnosticDirectory = null, Action<int, string>? log = null) : base(prefix, diagnosticDirectory, log) { }
		 public PretendDevice(Func<string, string> idToMedical, Func<string, string> idFromMedical, string? diagnosticDirectory = null, Action<int, string>? log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log) { }
		public override bool IsOpen() => false;
		public override TestTypeEnum[] TestTypes => _TestTypes;

		public override bool IsInstalled()
		{
			return true;
		}

		/// <summary>
		/// Returns a Test the application can use to acquire a series of results
		/// </summary>
		/// <param name="testType">The device specific code for this test</param>
		public override Test CreateTest(TestTypeEnum testType)
		{
			// Only Spirometry is accepted; any other type throws NotImplementedException naming
			// that type.
			if (testType.Equals(TestTypeEnum.Spirometry))
				return new PretendSpirometry();

			throw new NotImplementedException($"PretendDevice.CreateTest only implemented for Spirometry (and not {testType}).");
		}

		public override void SaveSettings()
		{
			base.SaveSettings();
		}

		/// <summary>
		/// Resolved through the base class's GetInstance, keyed on this type.
		/// </summary>
		public static DeviceSoftware Instance => GetInstance(typeof(PretendDevice));
	}

	class PretendSpirometry : Spirometry
	{
		public PretendSpirometry()
		{
			// Throws when no PretendDevice instance is found, so one must be constructed before
			// any PretendSpirometry, including one made through CreateTest.
			if (PretendDevice.Instance is null)
				throw new InvalidOperationException("You need to create an instance of PretendDevice before you can create PretendSpirometries");
		}

		public override byte[] GetExtraDetails()
		{
			return Array.Empty<byte>();
		}

		public override void SetExtraDetails(byte[] serializedExtraData)
		{
			// Only null is rejected; any other array is accepted and ignored, matching the empty
			// array GetExtraDetails returns.
			if (serializedExtraData is null)
				throw new ArgumentNullException(nameof(serializedExtraData));
		}

		public override DeviceSoftware Software => PretendDevice.Instance;
		/// <summary>
		/// Neither reviewing nor performing is supported: CanReview is false and both calls throw.
		/// </summary>
		public override bool CanReview => false;
		public override bool Review() => throw new NotImplementedException();

		public override bool Perform() => throw new NotImplementedException();
	}
}
