/*
 * Declares the two serializable exceptions the wait helpers raise: the action from ThrowTimeout
 * throws the timeout one, and the permanent exit check in WaitProcessHelper throws the process one
 * when its process is null, disposed or exited.
 */
#region

using System;
using System.Runtime.Serialization;

#endregion

namespace BraraTix.WaitHelperNS
{
    [Serializable]
    public class WaitHelperTimeoutException : Exception
    {
        public WaitHelperTimeoutException() { }
        public WaitHelperTimeoutException(string name) : base(name) { }

        /// <summary>
        /// Rebuilds the exception from serialized data, which the Serializable attribute above
        /// relies on.
        /// </summary>
        protected WaitHelperTimeoutException(SerializationInfo info,
                                              StreamingContext context)
        : base(info, context) { }
    }

    [Serializable]
    public class WaitHelperProcessException : Exception
    {
        public WaitHelperProcessException() { }
        public WaitHelperProcessException(string name) : base(name) { }

        protected WaitHelperProcessException(SerializationInfo info,
                                              StreamingContext context)
        : base(info, context) { }
    }
}
