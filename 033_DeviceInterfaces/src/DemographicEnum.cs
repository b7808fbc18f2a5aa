using System;

namespace DeviceInterfaces
{
    /// <summary>
    /// The demographic fields that failed validation; None when all passed.
    /// </summary>
    [Flags]
    public enum DemographicEnum
    {
        None = 0,
        ID = 1 << 0,
        FirstName = 1 << 1,
        LastName = 1 << 2,
        Title = 1 << 3,
        Height = 1 << 4,
        Weight = 1 << 5,
        DOB = 1 << 6,
        SmokingStatus = 1 << 7,
        PackYears = 1 << 8,
        Gender = 1 << 9,
        Race = 1 << 10,

        // The server's names for the same fields.
        height = Height, weight = Weight, dob = DOB, gender = Gender, race = Race,
    }
}
