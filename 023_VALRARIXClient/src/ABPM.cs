/*
 * Keeps extra client-side data for DeviceInterfaces.ABPM objects in a shared static dictionary,
 * mapping each ABPM instance to an ABPMExtensionInfo built on TestExtensionInfo.
 */
using System.Data.SQLite;

using DeviceInterfaces;
using BobsMethods;

namespace VALRARIX
{
  namespace Client
  {
    //extension methods for data in DeviceInterfaces.ABPM:
    public static class ABPMExtension
    {
      /// <summary>
      /// The reference comparer keys entries by object identity, so lookups need the same ABPM
      /// instance, not an equal one.
      /// </summary>
      internal static System.Collections.Generic.Dictionary<DeviceInterfaces.ABPM, ABPMExtensionInfo> ExtensionMapping = new System.Collections.Generic.Dictionary<DeviceInterfaces.ABPM, ABPMExtensionInfo>(BobsMethods.ReferenceEqualityComparer.Instance);
    }

    internal class ABPMExtensionInfo : TestExtensionInfo
    {
      public ABPMExtensionInfo(DeviceInterfaces.ABPM test) : base(test) { }
    }
  }
}
