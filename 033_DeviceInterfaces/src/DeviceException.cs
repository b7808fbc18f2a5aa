using System;
using System.Runtime.Serialization;

namespace DeviceInterfaces
{
    /// <summary>
    /// Exception raised when some configuration error is encountered
    /// </summary>
    [Serializable]
    public class DeviceException : System.Exception
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public DeviceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The serialization context.</param>
        protected DeviceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
