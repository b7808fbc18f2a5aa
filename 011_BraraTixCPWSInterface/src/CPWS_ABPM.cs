using BobsMethods;
using DeviceInterfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Automation;
using System.Windows.Forms;

namespace BraraTix.CPWSInterface
{
    /// <summary>
    /// An ABPM recording through CardioPerfect: the user first connects the recorder as the
    /// connection dialog shows, then CardioPerfect programs or reads it; its results are
    /// CardioPerfect's PDF and XML reports.
    /// </summary>
    public class CPWS_ABPM : ABPM, ITestCPWS
    {
        private AutomationElement _MainCPWSWindow;

        public CPWS SoftwareCPWS { get; }
        public Process ProcessCPWS { get; set; }
        public Process ProcessGDT { get; set; }
        public AutomationElement MainCPWSWindow => _MainCPWSWindow;

        public override DeviceSoftware Software => SoftwareCPWS;
        public override bool CanReview => false;

        public override string[] GetAvailableExportedFileTypes()
        {
            return new[] { "pdf", "xml" };
        }

        public CPWS_ABPM()
        {
            SoftwareCPWS = CPWS.Instance ?? throw new InvalidOperationException("You need to create an instance of CPWS before you can create CPWS_ABPMs");
        }

        public override bool Perform()
        {
            if (State == StateEnum.Done)
                throw new InvalidOperationException("Cannot perform a CPWS_ABPM if it has already been performed.");
            using (var connection = new DeviceConnectionForm())
                if (connection.ShowDialog() != DialogResult.OK)
                    return false;
            if (!this.Run(this, "BDM01", window => _MainCPWSWindow = window))
                return false;
            if (StartRecordingDateTime == DateTime.MinValue)
                StartRecordingDateTime = TestDateTime;
            return true;
        }

        public override bool Review()
        {
            throw new NotSupportedException();
        }

        public override byte[] GetExtraDetails()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BlobWriter(1, stream))
            {
                writer.Write(StartRecordingDateTime.Ticks);
                return stream.ToArray();
            }
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            using (var stream = new MemoryStream(serializedExtraData))
            using (var reader = new BlobReader(1, stream))
                StartRecordingDateTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }
    }
}
