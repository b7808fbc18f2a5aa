/*
 * Holds patient demographics, checks them against per-field limits that subclasses supply, and can
 * serialize, copy, print or describe them. Validate runs each non-null limit, fills placeholder
 * names and tries Fix on failing values, reporting every touched field in a flag set and returning
 * false only when some failure could not be fixed. GetJSONValidationRules exposes the same limits
 * as JSON, and the static overload builds a throwaway instance of a subtype to read its overrides.
 * Weight is stored in kilograms, and WeightLB converts on each read and write.
 */
using BobsMethods;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DeviceInterfaces
{
    /// <summary>
    /// Describes fields which most medical software interactions would want to be recorded
    /// from the patient being evaluated.
    /// </summary>
    public class PatientInfo
    {
        /// <summary>
        /// A shared limit built from Male and Female, available for subclasses to return from
        /// GenderValidation.
        /// </summary>
        public static readonly Limit<SexEnum> SPECIFIC_GENDER = new EnumLimit<SexEnum>(true, SexEnum.Male, SexEnum.Female);

        /// <summary>
        /// The (medical software self-determining or FHIR or HL7-specified) unique identifier for the patient.
        /// </summary>
        public String ID;
        public String FirstName, LastName, Title;
        /// <summary>
        /// The patient's date of birth in <see cref="TimeZoneInfo.Local"/>
        /// </summary>
        public DateTime BirthDate;

        public Double? Height, WeightKG;
        /// <summary>
        /// No pound value is stored: reading converts WeightKG, and setting converts back into
        /// WeightKG, so null in either clears both.
        /// </summary>
        public Double? WeightLB { get { return WeightKG == null ? (Double?)null : Conversion.GetConversion(WeightKG.Value, Conversion.UnitType.KILO, Conversion.UnitType.POUND); }
            set { if (value == null) WeightKG = null; else WeightKG = Conversion.GetConversion(value.Value, Conversion.UnitType.POUND, Conversion.UnitType.KILO); } }
        public SmokingEnum? SmokingStatus;
        public Int32? PackYears;
        public SexEnum? Gender;
        public NationalityEnum? Race;

        /// <summary>
        /// Writes a leading format byte and then every stored field in a fixed order; WeightLB is
        /// left out because it derives from WeightKG, and any change to the order changes the
        /// binary layout.
        /// </summary>
        protected virtual Byte[] ToBinary()
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                stream.WriteByte(0); // version 0
                using (BlobWriter writer = new BlobWriter(10, stream, Encoding.UTF8, false))
                {                    
                    writer.WriteNullable(ID);
                    writer.WriteNullable(FirstName);
                    writer.WriteNullable(LastName);
                    writer.WriteNullable(Title);
                    // BirthDate is not nullable, so its ticks are always written.
                    writer.Write(BirthDate.Ticks);
                    writer.WriteNullable(Height);
                    writer.WriteNullable(WeightKG);
                    // Enum fields are written as nullable bytes of their underlying value.
                    writer.WriteNullable((Byte?)SmokingStatus);
                    writer.WriteNullable(PackYears);
                    writer.WriteNullable((Byte?)Gender);
                    writer.WriteNullable((Byte?)Race);
                    return stream.ToArray();
                }
            }
        }
        public PatientInfo() {}

        /// <summary>
        /// Each default returns null, which Validate and GetJSONValidationRules treat as no rule
        /// for that field; subclasses override these to add limits.
        /// </summary>
        protected virtual Limit<String> IDValidation { get { return null; } }
        protected virtual Limit<String> FirstNameValidation { get { return null; } }
        protected virtual Limit<String> LastNameValidation { get { return null; } }
        protected virtual Limit<String> TitleValidation { get { return null; } }
        protected virtual Limit<Double> HeightValidation { get { return null; } }
        protected virtual Limit<Double> WeightKGValidation { get { return null; } }
        protected virtual Limit<DateTime> BirthDateValidation { get { return null; } }
        protected virtual Limit<SmokingEnum> SmokingStatusValidation { get { return null; } }
        protected virtual Limit<Int32> PackYearsValidation { get { return null; } }
        protected virtual Limit<SexEnum> GenderValidation { get { return null; } }
        protected virtual Limit<NationalityEnum> RaceValidation { get { return null; } }

        /// <summary>
        /// Validates whether a given field bundle can be considered a patient (and in specific starting a new test).
        /// </summary>
        /// <param name="invalidFields">
        /// For those fields which can be autocorrected, the corrected value is set, and the corresponding bit flag is set.
        /// 
        /// For those bit flags which are unrecoverable, they also appear in this parameter and the method
        /// returns <see langword="false"/>. In this case, it's a sign that there is a field which requires
        /// human intervention.
        /// </param>
        /// <remarks>
        /// Fields whose validation is <see langword="null"/> are not validated.
        /// </remarks>
        public virtual Boolean Validate(out DemographicEnum invalidFields)
        {
            Boolean canProceed = true;
            invalidFields = DemographicEnum.None;

            // An invalid ID is only flagged and blocks proceeding; no fix is attempted.
            if (IDValidation != null)
                if (!IDValidation.Test(ID))
                { canProceed = false; invalidFields |= DemographicEnum.ID; }
            // A required but blank name gets a placeholder ("STAT" or "TEST") and is flagged, but
            // canProceed is left alone; the placeholder then passes through the full check below
            // like any other value.
            if (FirstNameValidation != null)
                if (FirstNameValidation.IsRequired && String.IsNullOrWhiteSpace(FirstName))
                { FirstName = "STAT"; invalidFields |= DemographicEnum.FirstName; }
            if (LastNameValidation != null)
                if (LastNameValidation.IsRequired && String.IsNullOrWhiteSpace(LastName))
                { LastName = "TEST"; invalidFields |= DemographicEnum.LastName; }

            FirstName = _AutocorrectValidation(FirstNameValidation, FirstName, ref invalidFields, DemographicEnum.FirstName, ref canProceed);
            LastName = _AutocorrectValidation(LastNameValidation, LastName, ref invalidFields, DemographicEnum.LastName, ref canProceed);
            Title = _AutocorrectValidation(TitleValidation, Title, ref invalidFields, DemographicEnum.Title, ref canProceed);
            Height = _AutocorrectValidation(HeightValidation, Height, ref invalidFields, DemographicEnum.Height, ref canProceed);
            WeightKG = _AutocorrectValidation(WeightKGValidation, WeightKG, ref invalidFields, DemographicEnum.Weight, ref canProceed);
            // BirthDate goes in as a non-null value and the helper returns either it or its fixed
            // copy, so .Value never sees null.
            BirthDate = _AutocorrectValidation(BirthDateValidation, BirthDate, ref invalidFields, DemographicEnum.DOB, ref canProceed).Value;
            SmokingStatus = _AutocorrectValidation(SmokingStatusValidation, SmokingStatus, ref invalidFields, DemographicEnum.SmokingStatus, ref canProceed);
            PackYears = _AutocorrectValidation(PackYearsValidation, PackYears, ref invalidFields, DemographicEnum.PackYears, ref canProceed);
            Gender = _AutocorrectValidation(GenderValidation, Gender, ref invalidFields, DemographicEnum.Gender, ref canProceed);
            Race = _AutocorrectValidation(RaceValidation, Race, ref invalidFields, DemographicEnum.Race, ref canProceed);
            return canProceed;
        }

        /// <summary>
        /// Example: a failing non-null value that Fix corrects is replaced and flagged with
        /// canProceed unchanged; a failing value that Fix rejects, or a failing null, keeps its
        /// value, is flagged and clears canProceed. A passing value, or no limit, returns
        /// unchanged.
        /// </summary>
        private static String _AutocorrectValidation(Limit<String> validation, String value, ref DemographicEnum changes, DemographicEnum change, ref Boolean canProceed)
        {
            if (validation != null && !validation.Test(value))
            {
                Boolean canProceedCopy = true;
                changes |= change;

                if (value != null)
                {
                    String newValue = value;// Try to "fix" it.

                    if (validation.Fix(ref newValue))
                    { value = newValue; canProceedCopy = false; }
                }

                // canProceed is only ever cleared here, never set, so one unrecoverable field
                // anywhere keeps Validate at false.
                if (canProceedCopy) canProceed = false;
            }
            return value;
        }
        /// <summary>
        /// Same flow as the string overload for nullable value types; Fix works on a copy of the
        /// unwrapped value, and a null value is never passed to Fix.
        /// </summary>
        private static Nullable<S> _AutocorrectValidation<S>(Limit<S> validation, Nullable<S> value, ref DemographicEnum changes, DemographicEnum change, ref Boolean canProceed)where S : struct
        {
            // The non-generic Limit.Test receives the nullable boxed, so a null value is tested as
            // a null object.
            if (validation != null && !((Limit)validation).Test(value))
            {
                Boolean canProceedCopy = true;
                changes |= change;

                if (value != null)
                {
                    S newValue = value.Value;// Try to "fix" it.

                    if (validation.Fix(ref newValue))
                    {
                        value = newValue;
                        canProceedCopy = false;
                    }
                }

                if (canProceedCopy) canProceed = false;
            }
            return value;
        }

        /// <summary>
        /// Gets the validation rules of the fields as a JSON object, leaving out fields without validation.
        /// </summary>
        public virtual String GetJSONValidationRules()
        {
            // Builds the JSON by concatenation, e.g. only ID and height limits give
            // {"id":<rule>,"height":<rule>} and no limits give {}. Key order follows this call
            // order.
            String ret = "{";
            _AddJSON(IDValidation, "id", ref ret);
            _AddJSON(FirstNameValidation, "firstName", ref ret);
            _AddJSON(LastNameValidation, "lastName", ref ret);
            _AddJSON(TitleValidation, "title", ref ret);
            _AddJSON(HeightValidation, "height", ref ret);
            _AddJSON(WeightKGValidation, "weight", ref ret);
            _AddJSON(BirthDateValidation, "birthDate", ref ret);
            _AddJSON(SmokingStatusValidation, "smoking", ref ret);
            _AddJSON(PackYearsValidation, "packYears", ref ret);
            _AddJSON(GenderValidation, "gender", ref ret);
            _AddJSON(RaceValidation, "race", ref ret);
            return ret + "}";
        }
        private static void _AddJSON(Limit limit, string text, ref String ret)
        {
            if (limit == null) return;
            // A length above 1 means an entry already follows the opening brace, so a comma is
            // needed.
            if (ret.Length > 1) ret += ",";
            ret += $"\"{text}\":{limit.ToJSON()}";
        }
        /// <summary>
        /// Needs a public parameterless constructor and returns null otherwise; a type that is not
        /// a PatientInfo fails the cast with InvalidCastException.
        /// </summary>
        public static String GetJSONValidationRules(Type patientInfoType)
        {
            ConstructorInfo constructor = patientInfoType.GetConstructor(Type.EmptyTypes);
            if (constructor == null) return null;
            return ((PatientInfo)constructor.Invoke(new object[] { })).GetJSONValidationRules();
        }

        /// <summary>
        /// Copies each stored field by assignment; WeightLB follows from WeightKG. A null argument
        /// throws NullReferenceException.
        /// </summary>
        public void PopulateFrom(PatientInfo patientInfo)
        {
            ID = patientInfo.ID;
            FirstName = patientInfo.FirstName;
            LastName = patientInfo.LastName;
            Title = patientInfo.Title;
            BirthDate = patientInfo.BirthDate;
            Gender = patientInfo.Gender;
            Race = patientInfo.Race;
            Height = patientInfo.Height;
            WeightKG = patientInfo.WeightKG;
            SmokingStatus = patientInfo.SmokingStatus;
            PackYears = patientInfo.PackYears;
        }
        /// <summary>
        /// Builds one line per non-null field plus an always-present DOB line, each ending in a
        /// newline.
        /// </summary>
        public override string ToString()
        {
            String ret = String.Empty;
            if (ID != null) ret += ID + '\n';
            if (FirstName != null) ret += "First name: " + FirstName + '\n';
            if (LastName != null) ret += "Last name: " + LastName + '\n';
            if (Title != null) ret += "Title: " + Title + '\n';
            
            // DOB is printed even when never set, giving 0001-01-01 for the default value.
            ret += $"DOB: {BirthDate.ToString("yyyy-MM-dd")}\n";
            if (Gender!=null) ret += "Gender: " + Gender + '\n';
            if (Race != null) ret += "Race: " + Race + '\n';
            if (Height != null) ret += "Height: " + Height + '\n';
            if (WeightKG != null) ret += "Weight: " + WeightKG + '\n';
            if (SmokingStatus != null) ret += "Smoking Status: " + SmokingStatus.Value.ToString() + '\n';
            if (PackYears != null) ret += "Pack years: " + PackYears.Value.ToString() + '\n';
            // The DOB line guarantees the string is non-empty, so dropping the last character only
            // removes the trailing newline.
            return ret.Substring(0, ret.Length - 1);
        }
    }
}
