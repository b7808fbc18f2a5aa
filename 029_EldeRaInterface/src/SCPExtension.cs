using DeviceInterfaces;
using SCPInterface;
using System;
using System.IO;

namespace EldeRaInterface
{
    public static class SCPExtension
    {
        /// <summary>
        /// Takes an ECG from an SCP-ECG file: the patient's names, birth date, sex, height and
        /// weight as recorded, when it was taken (as UTC), and the file itself as the test's "scp".
        /// </summary>
        public static void PopulateFromSCP(this ECG test, SCP scp)
        {
            if (!string.IsNullOrEmpty(scp.FirstName)) test.FirstName = scp.FirstName;
            if (!string.IsNullOrEmpty(scp.LastName)) test.LastName = scp.LastName;
            if (scp.BirthDate != DateTime.MinValue) test.BirthDate = scp.BirthDate;
            if (scp.Gender != SCP.Sex.Unspecified) test.Gender = scp.Gender == SCP.Sex.Male ? SexEnum.Male : SexEnum.Female;
            if (scp.Height > 0) test.Height = scp.Height;
            if (scp.WeightKG > 0) test.WeightKG = scp.WeightKG;
            test.TestDateTime = scp.TestDate.ToUniversalTime();
            test.AddFile("scp", File.ReadAllBytes(scp.Path));
        }
    }
}
