using System;

namespace DeviceInterfaces
{
    /// <summary>
    /// A test whose recording is started on the patient and collected later.
    /// </summary>
    public interface IRecorder
    {
        bool UsesIRecorder { get; }
        /// <summary>
        /// MinValue while the recording has not started.
        /// </summary>
        DateTime StartRecordingDateTime { get; set; }
        bool RecordingRetrievalRequiresExactSessionDetails { get; }
    }
}
