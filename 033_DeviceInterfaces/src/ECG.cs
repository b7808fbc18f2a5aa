using BobsMethods;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceInterfaces
{
    /// <summary>
    /// Represents the result of an electrocardiogram where you know how to interact with the
    /// software to generate a continuous-time signal and automated measurements.
    /// </summary>
    public abstract class ECG : Test
    {
        /// <summary>
        /// A new ECG starts in record mode, since IsStatTest defaults to false.
        /// </summary>
        protected ECG() : base() { }
        /// <summary>
        /// Indicates whether the test was recorded in record (false) or stat (true) mode.
        /// </summary>
        public Boolean IsStatTest { get; set; }

        /// <summary>
        /// Because {DataFile addScp}, an ECG session is done iff it has a {scp} file
        /// </summary>
        public override StateEnum State { get
            {
                return DataFiles.ContainsKey("scp") ? StateEnum.Done : StateEnum.NotDone;
            } }
        public override TestTypeEnum TestType { get { return TestTypeEnum.ECG; } }
        /// <summary>
        /// Serializes all fields native of this type, as well as all native fields and all native test-specific meta data.
        /// </summary>
        protected sealed override Byte[] ToBinary()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Version 1 of the writer format. The base blob is written first, then the stat
                // flag; readers must keep this order.
                using (BlobWriter binaryWriter = new BlobWriter(1, stream, Encoding.UTF8, false))
                {
                    binaryWriter.Write(base.ToBinary());
                    binaryWriter.Write(IsStatTest);

                    // Taken inside the using blocks so the writer's output is read before the
                    // writer is disposed.
                    return stream.ToArray();
                } // using (binaryWriter)
            } // using (stream)
        }
    }
}
