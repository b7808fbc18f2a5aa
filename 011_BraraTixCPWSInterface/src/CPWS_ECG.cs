using DeviceInterfaces;
using System;
using System.Diagnostics;
using System.Windows.Automation;

namespace BraraTix.CPWSInterface
{
    /// <summary>
    /// A resting ECG taken through CardioPerfect; its results are CardioPerfect's PDF and XML
    /// reports.
    /// </summary>
    public class CPWS_ECG : ECG, ITestCPWS
    {
        private AutomationElement _MainCPWSWindow;

        public CPWS SoftwareCPWS { get; }
        public Process ProcessCPWS { get; set; }
        public Process ProcessGDT { get; set; }
        public AutomationElement MainCPWSWindow => _MainCPWSWindow;

        public override DeviceSoftware Software => SoftwareCPWS;
        public override bool CanReview => false;

        /// <summary>
        /// Done once CardioPerfect's report is in: it gives a PDF (and XML), not an SCP file.
        /// </summary>
        public override StateEnum State => DataFiles.ContainsKey("pdf") ? StateEnum.Done : StateEnum.NotDone;

        public override string[] GetAvailableExportedFileTypes()
        {
            return new[] { "pdf", "xml" };
        }

        public CPWS_ECG()
        {
            SoftwareCPWS = CPWS.Instance ?? throw new InvalidOperationException("You need to create an instance of CPWS before you can create CPWS_ECGs");
        }

        public override bool Perform()
        {
            if (State == StateEnum.Done)
                throw new InvalidOperationException("Cannot perform a CPWS_ECG if it has already been performed.");
            return this.Run(this, "EKG01", window => _MainCPWSWindow = window);
        }

        public override bool Review()
        {
            throw new NotSupportedException();
        }

        public override byte[] GetExtraDetails()
        {
            return new byte[0];
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
        }
    }
}
