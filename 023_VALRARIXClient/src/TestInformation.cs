namespace VALRARIX.Client
{
	/// <summary>
	/// Keys of a test's data files, as the device plug-ins name them.
	/// </summary>
	internal static class TestInformation
	{
		public const string EXTENSION_PDF = "pdf",
			EXTENSION_SCP = "scp";
	}
}
