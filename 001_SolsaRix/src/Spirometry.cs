using System;

namespace SolsaRix
{
    public class Spirometry : Test
    {
        public bool HasPostTests;

        /// <summary>
        /// MinValue marks that no test time was set; an offset that would take it below MinValue
        /// leaves it at MinValue.
        /// </summary>
        public DateTime LastTestAddedDateTime = DateTime.MinValue;

        public int? LastTestAddedDateTimeOffset;
        /// <summary>
        /// Takes the Offset into account. Note that this isn't guaranteed to convert it to local time properly ever, but it an upgraded application you can use this rather than TestDateTime.ToLocalTime() to get more accurate results.
        /// </summary>
        public DateTime LocalLastTestAddedDateTime { get { return GetLocalDateTimeUsingOffset(LastTestAddedDateTime, LastTestAddedDateTimeOffset); } }

        public override string ToString()
        {
            // The time shown here is local via the offset, unlike the UTC Test DateTime printed
            // above it.
            return GetGeneralDemographicsString() + string.Format("Has post tests: {0}\nLast test performed: {1:g}\n", HasPostTests, LocalLastTestAddedDateTime) + GetDataFileString();
        }
    }
}
