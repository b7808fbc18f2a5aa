using DeviceInterfaces;
using System;

namespace GDTInterface
{
    public static class GDTTestExtensions
    {
        /// <summary>
        /// Copies what the device program sent back into the test: names, birth date, sex,
        /// height, weight and when the test was taken (as UTC). Fields the record lacks, the ID and
        /// the test's files are left as they are.
        /// </summary>
        public static void PopulateFromGDT(this Test test, GDTPatient gdt)
        {
            if (gdt.FirstName != null) test.FirstName = gdt.FirstName;
            if (gdt.LastName != null) test.LastName = gdt.LastName;
            if (gdt.BirthDate != DateTime.MinValue) test.BirthDate = gdt.BirthDate;
            if (gdt.Gender != Sex.unknown) test.Gender = gdt.Gender == Sex.male ? SexEnum.Male : SexEnum.Female;
            if (gdt.Height != null) test.Height = gdt.Height;
            if (gdt.Weight != null) test.WeightKG = gdt.Weight;
            if (gdt.TestDateTime != DateTime.MinValue) test.TestDateTime = gdt.TestDateTime.ToUniversalTime();
        }
    }
}
