using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DeviceInterfaces
{
    /// <summary>
    /// The idea of a software for devices is largely abstract (in the sense that you can't do much
    /// with it unless you know the exact device).
    /// This base class simply creates semantic meaning as you can think of these programs
    /// as philsophically distinct from the other software types.
    /// Because a program which is permitted to directly interface with many devices is a
    /// huge security risk, use of this interface should be limited and carefully vetted.
    /// </summary>
    public abstract class DeviceSoftware
    {
        /// <summary>
        /// A string which may or may not have been pre-specified at the creation of a <see cref="DeviceSoftware"/>,
        /// prepended to all IDs for <see cref="Test"/>'s conducted on that software.
        /// </summary>
        /// <remarks>
        /// Doctors and others may introduce prefixes to all sessions in their software.
        /// For example, patient IDs may be 123, while the prefix "OBRIVO_" is prepended to form
        /// the device software identifier "OBRIVO_123".
        /// 
        /// This value should be treated as a read-only hint. It is only set to a
        /// non-null value when a prefix is passed to the constructor.
        /// </remarks>
        private readonly String Prefix;

        /// <summary>
        /// A delegate which converts from the device software's ID to the medical software's ID, by
        /// stripping any extraneous information (notably the prefix).
        /// </summary>
        /// <remarks>
        /// This is set as part of the constructor and is read-only afterwards.
        /// </remarks>
        private readonly Func<String, String> PatientIDFromMedicalSoftwareDelegate;
        /// <summary>
        /// A delegate which converts from the medical software's ID to the device software's ID, by
        /// appending any extraneous information (notably the prefix).
        /// </summary>
        /// <remarks>
        /// This is set as part of the constructor and is read-only afterwards.
        /// </remarks>
        private readonly Func<String, String> PatientIDToMedicalSoftwareDelegate;        
        /// <summary>
        /// Receives log messages together with their priority; may be <see langword="null"/>.
        /// </summary>
        public readonly Action<int, string> Log;

        /// <summary>
        /// The unambiguous device-specific ID. It should be invariant to the version of software installed,
        /// host name, the application directory, and the user account.
        /// </summary>
        /// <remarks>
        /// The SoftwareID is expected to be constant across different instantions. All of the following
        /// should be preserved:
        /// (1) Subsequent (de)serializations with the same underlying software, with possibly different underlying versions.
        /// (2) The software being on a differnet host machine.
        /// (3) The software being in a different file system directory.
        /// (4) The software being run by a different user.
        /// </remarks>
        public abstract String ID { get; }

        /// <summary>
        /// An acroym which names the device being used, for the purpose of identifying the software to the patient.
        /// Candidates might be "OBRIVO" or "ILab", depending on precedent from other software applications
        /// in that department.
        /// </summary>
        /// <remarks>
        /// The name is used cosmetically, to name the software to the end-user.
        /// </remarks>
        public abstract String Name { get; }

        /// <summary>
        /// The version (and possibly build) of the software.
        /// </summary>
        /// <remarks>
        /// The version is used cosmetically, to communicate relevant information to the end-user, as well
        /// as to help the end-user troubleshoot problems by naming them.
        /// </remarks>
        public abstract String Version { get; }

        /// <summary>
        /// The vendor of the software.
        /// </summary>
        public abstract String Vendor { get; }

        /// <summary>
        /// Checks whether the software is installed.
        /// </summary>
        /// <remarks>
        /// This method is intended as a convenience to help software-aware applications determine whether
        /// native applications can and should retrieve tests. For example, you may have a test-aware ECG interpretation
        /// system like (ECGScribe) which can call out to a secondary application for the ECG data (ECGObserve).
        /// Instead of hard-coding which secondary applications are possible and the logic for when to
        /// retrieve the data from each one, ECGScribe can check the system for possible sibling software
        /// while it builds its UI, and only display options which are relevant to the context and instance.
        /// </remarks>
        public abstract Boolean IsInstalled();

        /// <summary>
        /// The <see cref="TestTypeEnum"/>'s which can be used for <see cref="CreateTest(TestTypeEnum)"/>.
        /// </summary>
        /// <remarks>
        /// The test types supported should be invariant to host machine, OS, users, application base directory, ...
        /// Indeed, this is the fundamental reason why the hierarchy is set up this way.
        /// </remarks>
        public abstract TestTypeEnum[] TestTypes { get; }

        /// <summary>
        /// Returns an blank instance of <see cref="Test"/> which the device with which this software interfaces
        /// can handle.
        /// </summary>
        /// <param name="testType">
        /// A <see cref="TestTypeEnum"/> value which the device is supposed to be able to create.
        /// </param>
        public abstract Test CreateTest(TestTypeEnum testType);
        /// <summary>
        /// Checks whether the device software is active and these properties can be trusted.
        /// </summary>
        /// <remarks>
        /// The activity of the software is expected to be invariant to the state machine.
        /// </remarks>
        public abstract Boolean IsOpen();

        /// <summary>
        /// Static mapping: types of all <see cref="DeviceSoftware"/> subtypes to the unique application instance.
        /// </summary>
        private static System.Collections.Generic.Dictionary<Type, DeviceSoftware> InstanceTree =
            new System.Collections.Generic.Dictionary<Type, DeviceSoftware>();
        /// <summary>
        /// Part of the singleton implementation. Keeps a record of the type of the subclass and the unique application instance.
        /// </summary>
        private static void SetInstance(DeviceSoftware software)
        {
            if (software == null) 
                throw new ArgumentNullException("software");
            // Keyed by the concrete type, so a second instance of the same subclass replaces the
            // first in the lookup.
            InstanceTree[software.GetType()] = software;
        }

        /// <summary>
        /// Because this type represents a singleton, this method returns whether two objects are of the
        /// same type, in constant time.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // Any two instances of the same concrete type compare equal, whatever their prefix,
            // delegates or log.
            if (obj == null) return false;
            return GetType().Equals(obj.GetType());
        }
        /// <summary>
        /// Because this type represents a singleton, this returns the hash code of the type,
        /// in constant time.
        /// </summary>
        public override int GetHashCode()
        {
            // Kept consistent with Equals, so instances of one type share a hash and act as one
            // dictionary key.
            return GetType().GetHashCode();
        }
        public static DeviceSoftware GetInstance(Type type)
        {
            // Throws KeyNotFoundException if no instance of exactly this type has been
            // constructed; base or derived types do not match.
            return InstanceTree[type];
        }

        #region Optionals
        private bool _UseMetric = false;
        /// <summary>
        /// Subclasses that support the option override this to true; until then both accessors
        /// throw.
        /// </summary>
        public virtual bool IsUseMetricUsed { get { return false; } }
        public virtual bool UseMetric
        {
            get { if (IsUseMetricUsed) return _UseMetric; else throw new NotImplementedException("UseMetric_Get is not implemented for " + this.GetType().Name); }
            set { if (IsUseMetricUsed) _UseMetric = value; else throw new NotImplementedException("UseMetric_Set is not implemented for " + this.GetType().Name); }
        }

        private String _ReportTitle = null;
        /// <summary>
        /// Same opt-in pattern as UseMetric: accessors throw unless a subclass returns true here.
        /// </summary>
        public virtual bool IsReportTitleUsed { get { return false; } }
        public virtual String ReportTitle
        {
            get { if (IsReportTitleUsed) return _ReportTitle; else throw new NotImplementedException("ReportTitle_Get is not implemented for " + this.GetType().Name); }
            set { if (IsReportTitleUsed) _ReportTitle = value; else throw new NotImplementedException("ReportTitle_Set is not implemented for " + this.GetType().Name); }
        }

        public virtual void SaveSettings() { }
        #endregion

        /// <summary>
        /// With a prefix, the ID must start with it and be longer than it, so the result is never
        /// empty. Example: prefix "OBRIVO_" and "OBRIVO_123" give "123". With no prefix the ID
        /// is returned unchanged.
        /// </summary>
        private String _RemovePrefix(String prefixedID)
        {
            if (prefixedID == null) throw new ArgumentNullException("prefixedID");
            if (Prefix != null) {
                // StartsWith here uses a culture-sensitive comparison, while the strip below
                // removes exactly Prefix.Length characters.
                if (!prefixedID.StartsWith(Prefix)) throw new ArgumentException("No prefix was found", "prefixedID");
                if (Prefix.Length >= prefixedID.Length) throw new ArgumentException("The argument is too small for the prefix to have been attached", "prefixedID");
            }
            
            return prefixedID.Substring((Prefix?.Length) ?? 0);
        }
        /// <summary>
        /// Empty IDs are rejected so the result always holds something beyond the prefix and
        /// _RemovePrefix accepts it again.
        /// </summary>
        private String _AddPrefix(String unprefixedID)
        {
            if (unprefixedID == null) throw new ArgumentNullException("unprefixedID");
            if (unprefixedID.Length == 0) throw new ArgumentException("Expects a string with at least 1 character", "unprefixedID");
            return (Prefix ?? String.Empty) + unprefixedID;
        }

        /// <summary>
        /// Yields the device software <see cref="Test"/> id forwared by the medical software for a <see cref="Test"/>,
        /// so that the device software can query the medical software for the underlying data.
        /// </summary>
        public String PatientIDFromMedicalSoftware(String medicalSoftwarePatientID) { return PatientIDFromMedicalSoftwareDelegate(medicalSoftwarePatientID); }
        /// <summary>
        /// Yields the id to be forwarded to the medical software for the <see cref="Test"/> id of the calling software.
        /// </summary>
        public String PatientIDToMedicalSoftware(String callingSoftwarePatientID) { return PatientIDToMedicalSoftwareDelegate(callingSoftwarePatientID); }

        #region Constructor

        /// <summary>
        /// The ID conversion adds or strips the prefix; a null prefix makes both directions pass
        /// IDs through unchanged, apart from the null and empty checks.
        /// </summary>
        protected DeviceSoftware(
            string prefix = null,
            string diagnosticDirectory = null,
            Action<int, string> log = default)
        {
            Prefix = prefix;
            
            PatientIDToMedicalSoftwareDelegate = _AddPrefix;
            PatientIDFromMedicalSoftwareDelegate = _RemovePrefix;

            // This sets a static shared by every DeviceSoftware, so the last constructed instance
            // decides the directory, and a null argument clears it. Setting a path also creates
            // the folder if needed.
            IOManager.DiagnosticDirectory = diagnosticDirectory;
            Log = log;

            // Registering in the constructor publishes the instance before subclass constructors
            // have finished.
            SetInstance(this);
        }

        /// <summary>
        /// Prefix stays null here, so all ID translation is left to the supplied delegates.
        /// </summary>
        protected DeviceSoftware(
            Func<string, string> patientIDToMedicalSoftware,
            Func<string, string> patientIDFromMedicalSoftware,
            string diagnosticDirectory = null,
            Action<int, string> log = default)
        {
            Prefix = null;
            // The names passed to the exceptions differ from the parameter names.
            PatientIDToMedicalSoftwareDelegate = patientIDToMedicalSoftware ?? throw new ArgumentNullException("idToMedical");
            PatientIDFromMedicalSoftwareDelegate = patientIDFromMedicalSoftware ?? throw new ArgumentNullException("idFromMedical");

            IOManager.DiagnosticDirectory = diagnosticDirectory;
            Log = log;

            SetInstance(this);
        }
        /// <summary>
        /// Priorities for AddLog.
        /// </summary>
        public static class DiagnosticLevel
        {
            public const int INTERFACE = 2;
        }
        public void AddLog(int priority, string log, params object[] args)
        {
            if (log == null) throw new ArgumentNullException("log");
            // Only priorities 1 to 3 are accepted; anything else throws even when no Log is set.
            if (priority < 1 || priority > 3)
                throw new ArgumentException(string.Format("Should be between 1 and 3 inclusive (which {0} is not)", priority), "priority");
            // Arguments are formatted before the null check on Log, so a bad format string throws
            // even with no log attached.
            Log?.Invoke(priority, string.Format(log, args));
        }
        #endregion

        public virtual bool AllowDeviceSoftwareToBeRunningAtStart => false;
    }
}
