/*
 * Copies a parsed SpiroXML2 result into a VeldanoSpirometry session, replacing its tests and data
 * files with those from the XML.
 */
using DeviceInterfaces;
using System;
using System.Collections.Generic;

namespace MireTro
{
  public static class DeviceInterfacesExtensions
  {
    public static void PopulateFromSpiroXML(this VeldanoSpirometry test, SpiroXML2 copyMe)
    {
      if (copyMe == null)
      {
        throw new ArgumentNullException("copyMe");
      }

      copyMe.CopyTo(test, test.Software);
      test.TestDateTime = copyMe.TestDateTime;
      test.FlawedSessionDate = copyMe.FlawedSessionDateTime;
      test.Comments = copyMe.Comment;
      test.SpirometryTests.Clear();
      test.SpirometryTests = copyMe.SpirometryTests;
      // Each copied test is pointed back at this session as its owner.
      foreach (SpirometryTest st in test.SpirometryTests)
      {
        st.Session = test;
      }

      test.DataFiles.Clear();
      // Only the source XML file remains recorded as the session's data file.
      test.AddFile("xml", copyMe.FilePath);
    }
  }
}
