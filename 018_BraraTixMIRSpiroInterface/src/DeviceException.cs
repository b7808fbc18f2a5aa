using System;
using System.Runtime.Serialization;

namespace BraraTix.MIRSpiroInterface
{
    [Serializable]
    public class DeviceException : Exception

    {
        public DeviceException(string message) : base(message)
        {
        }

        protected DeviceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
