using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using MiroTra.RenmeraWebReference;

namespace MiroTra
{
    public enum Sex
    {
        Male,
        Female,
    }

    /// <summary>
    /// Renmera (the EMR) as its installations leave it in the registry, and its patient web
    /// service:
    /// HKLM\SOFTWARE\Renmera\&lt;installation&gt;: WebServiceUrl (the IPatientWebService address);
    /// ...\&lt;installation&gt;\Background (HKLM for all users, HKCU for one): the programs Renmera
    /// starts beside itself, one value each (name = file name, data = path);
    /// HKCU\SOFTWARE\Renmera\&lt;installation&gt;\CurrentPatient: the patient open in Renmera (ID,
    /// FirstName, Surname, DateOfBirth as yyyy-MM-dd, Sex).
    /// Where several installations are found the user picks one (RenmeraChoiceForm).
    /// </summary>
    public static class Renmera
    {
        private const string RENMERA_KEY = @"SOFTWARE\Renmera";
        private const string BACKGROUND_KEY = "Background";
        private const string CURRENT_PATIENT_KEY = "CurrentPatient";

        /// <summary>
        /// Renmera's empty date of birth (the zero of its dates).
        /// </summary>
        public static readonly DateTime DEFAULT_DOB = new DateTime(1899, 12, 30);

        public class Patient
        {
            public int ID { get; set; }
            public string FirstName { get; set; }
            public string Surname { get; set; }
            public DateTime DateOfBirth { get; set; } = DEFAULT_DOB;
            public Sex Gender { get; set; }
        }

        private static List<string> GetInstallations()
        {
            using (RegistryKey renmera = Registry.LocalMachine.OpenSubKey(RENMERA_KEY))
                return renmera == null ? new List<string>() : renmera.GetSubKeyNames().ToList();
        }

        private static string _ChosenInstallation = null;
        /// <summary>
        /// The installation given, else the only one, else the one the user picks (asked once).
        /// </summary>
        private static string GetInstallation(string installation)
        {
            if (installation != null)
                return installation;
            List<string> installations = GetInstallations();
            if (installations.Count == 0)
                throw new InvalidOperationException("Renmera is not installed");
            if (installations.Count == 1)
                return installations[0];
            if (_ChosenInstallation == null || !installations.Contains(_ChosenInstallation))
            {
                MutableInt index = new MutableInt();
                using (RenmeraChoiceForm form = new RenmeraChoiceForm(installations, index))
                    form.ShowDialog();
                _ChosenInstallation = installations[index.Value];
            }
            return _ChosenInstallation;
        }

        public static bool IsInstalled()
        {
            return GetInstallations().Count > 0;
        }

        private static RegistryKey OpenBackgroundKey(string installation, bool forCurrentUser, bool writable)
        {
            string path = RENMERA_KEY + @"\" + installation + @"\" + BACKGROUND_KEY;
            RegistryKey root = forCurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
            return writable ? root.CreateSubKey(path) : root.OpenSubKey(path);
        }

        /// <param name="installation">null: the installation in use (see GetInstallation).</param>
        /// <param name="forCurrentUser">null: for this user or for all users.</param>
        public static bool IsIntegrated(string backgroundPath, string installation, bool? forCurrentUser)
        {
            if (!IsInstalled())
                return false;
            installation = GetInstallation(installation);
            foreach (bool scope in new[] { true, false })
            {
                if (forCurrentUser != null && forCurrentUser != scope)
                    continue;
                using (RegistryKey background = OpenBackgroundKey(installation, scope, false))
                    if (string.Equals(background?.GetValue(Path.GetFileName(backgroundPath)) as string, backgroundPath, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Has Renmera start the program beside itself, for this Windows user or for all users.
        /// </summary>
        /// <param name="name">The value's name; null: the program's file name.</param>
        public static void Integrate(string backgroundPath, bool forCurrentUser, string installation, string name)
        {
            using (RegistryKey background = OpenBackgroundKey(GetInstallation(installation), forCurrentUser, true))
                background.SetValue(name ?? Path.GetFileName(backgroundPath), backgroundPath);
        }

        /// <summary>
        /// Removes the program from every installation, for this user and for all users.
        /// </summary>
        public static void DisintegrateBackground(string backgroundPath)
        {
            foreach (string installation in GetInstallations())
                foreach (bool scope in new[] { true, false })
                    using (RegistryKey background = OpenBackgroundKey(installation, scope, false))
                    {
                        if (background == null)
                            continue;
                        foreach (string value in background.GetValueNames())
                            if (string.Equals(background.GetValue(value) as string, backgroundPath, StringComparison.OrdinalIgnoreCase))
                                using (RegistryKey writable = OpenBackgroundKey(installation, scope, true))
                                    writable.DeleteValue(value, false);
                    }
        }

        /// <summary>
        /// The patient open in Renmera, or null when none is.
        /// </summary>
        public static Patient GetCurrentPatient(string installation = null)
        {
            using (RegistryKey current = Registry.CurrentUser.OpenSubKey(RENMERA_KEY + @"\" + GetInstallation(installation) + @"\" + CURRENT_PATIENT_KEY))
            {
                if (current?.GetValue("ID") == null)
                    return null;
                Patient patient = new Patient
                {
                    ID = Convert.ToInt32(current.GetValue("ID"), CultureInfo.InvariantCulture),
                    FirstName = current.GetValue("FirstName") as string,
                    Surname = current.GetValue("Surname") as string,
                    Gender = string.Equals(current.GetValue("Sex") as string, nameof(Sex.Male), StringComparison.OrdinalIgnoreCase) ? Sex.Male : Sex.Female,
                };
                if (DateTime.TryParseExact(current.GetValue("DateOfBirth") as string, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dob))
                    patient.DateOfBirth = dob;
                return patient;
            }
        }

        /// <summary>
        /// Files the document in the patient's images in Renmera through its web service; returns
        /// the service's answer.
        /// </summary>
        public static int AddPatientImage(Patient patient, string filePath, string description, string installation = null)
        {
            if (patient == null) throw new ArgumentNullException(nameof(patient));
            using (IPatientWebServiceservice service = new IPatientWebServiceservice())
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RENMERA_KEY + @"\" + GetInstallation(installation)))
                    if (key?.GetValue("WebServiceUrl") is string url)
                        service.Url = url;
                return service.AddPatientImage(patient.ID, File.ReadAllBytes(filePath), description, Path.GetFileName(filePath));
            }
        }
    }
}
