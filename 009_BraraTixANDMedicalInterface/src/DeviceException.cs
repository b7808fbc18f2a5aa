using System;

namespace BraraTix.ANDMedicalInterface
{
    /// <summary>
    /// The protected constructor lets the exception be deserialized.
    /// </summary>
    [Serializable]
  public class DeviceException : Exception
  {
    public DeviceException(string message)
            : base(message)
    { }

    protected DeviceException(
    System.Runtime.Serialization.SerializationInfo info,
    System.Runtime.Serialization.StreamingContext context)
    : base(info, context) { }
    
  }

}
