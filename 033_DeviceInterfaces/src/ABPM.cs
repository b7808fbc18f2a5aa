/*
 * Gives ABPM sessions their test type, a done state that depends only on a stored "pdf" data file,
 * and a recording start time kept in UTC. Serialization is sealed and adds nothing to the base
 * binary form.
 */
using BobsMethods;
using System;

namespace DeviceInterfaces
{
    public abstract class ABPM : Test, IRecorder
    {
        protected ABPM() : base() { }

        public override StateEnum State
        {
            get
            {
                // Because {DataFile addPdf}, an ABPM session is done iff it has a {pdf} file
                return DataFiles.ContainsKey("pdf") ? StateEnum.Done : StateEnum.NotDone;
            }
        }
        public override TestTypeEnum TestType { get { return TestTypeEnum.ABPM; } }

        public virtual bool UsesIRecorder { get { return true; } }

        private DateTime _StartRecordingDateTime = DateTime.MinValue;
        public DateTime StartRecordingDateTime
        {
            get { return _StartRecordingDateTime; }
            // MinValue is kept as is, matching the field's unset default; an Unspecified time is
            // relabelled as UTC without shifting, e.g. 09:00 stays 09:00, while a Local time is
            // converted to UTC.
            set
            {
                if (value == DateTime.MinValue)
                { _StartRecordingDateTime = value; return; }

                if (value.Kind == DateTimeKind.Unspecified)
                    value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                else value = value.ToUniversalTime();
                _StartRecordingDateTime = value;
            }
        }

        public virtual bool RecordingRetrievalRequiresExactSessionDetails { get { return false; } }

        protected sealed override Byte[] ToBinary()
        {
            return base.ToBinary();
        }
    }
}
