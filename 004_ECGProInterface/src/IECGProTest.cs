using System;

namespace ECGProInterface
{
    /// <summary>
    /// A test that ECGpro takes: which of its examinations it is, and when a recording was
    /// collected from the patient.
    /// </summary>
    public interface IECGProTest
    {
        ECGTypeEnum ECGTestType { get; }

        /// <summary>
        /// When the recording was collected (UTC); MinValue until it is.
        /// </summary>
        DateTime DateCollected { get; set; }
    }
}
