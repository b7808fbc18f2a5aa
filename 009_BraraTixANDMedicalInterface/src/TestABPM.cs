/*
 * Runs an ABPM test by driving the vendor application's windows through UI automation. Perform
 * shows the instructions, checks the state and the patient, prepares and archives the temp folder,
 * opens or focuses the application, and then branches on which window appears. The "init" branch
 * records the start time and exits the application. The "read" branch enters the patient details,
 * saves a PDF and a CSV into TempPath, closes the application, waits until the files are unlocked,
 * checks the patient name and start time in the CSV, and stores both files. DateOfStart is set
 * before the application opens and is the cutoff that makes only newly written files count.
 */
using BobsMethods;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Forms;
using BraraTix;
using BraraTix.WaitHelperNS;
using DeviceInterfaces;

namespace BraraTix.ANDMedicalInterface
{
  public class TestABPM : DeviceInterfaces.ABPM
  {
    /// <summary>
    /// This folder is shared by every instance. Perform moves any files left in it into
    /// ArchivePath, so the newest-file search only sees output from the current run.
    /// </summary>
    public static readonly string TempPath = Path.Combine(Path.GetTempPath(), @"VALRARIX\ANDMedical");
    protected string ArchivePath
    {
      get
      {
        return Path.Combine(TempPath, "Archive");
      }
    }

    #region protected initialised values

    /// <summary>
    /// This is set from DateTime.UtcNow just before the application is opened. Because its Kind is
    /// Utc, ToUniversalTime returns it unchanged in the freshness checks against LastWriteTimeUtc.
    /// </summary>
    protected DateTime DateOfStart;

    protected string DeviceMapping = "BDM01";

    #endregion

    #region File paths

    private string OutputPDFPath { get; set; }
    private string OutputCSVPath { get; set; }
    #endregion 


    #region Instance Variables

    /// <summary>
    /// Set by OpenSoftware, either to a running instance or to a newly started one, and disposed by
    /// CloseSoftware or CloseSoftwareInit.
    /// </summary>
    protected Process process;
    private readonly DeviceInterfaces.DeviceSoftware software;

    protected WaitHelperNS.WaitProcessHelper PerformWPH { get; set; }

    public DateTime DateCollected { get; set; }

    #endregion

    /// <summary>
    /// The constructor takes no parameters because ANDSoftware creates every Test subclass through
    /// Activator.CreateInstance. Each such scan therefore runs this check and needs the software
    /// instance to exist already.
    /// </summary>
    public TestABPM()
    {
      if (ANDSoftware.Instance == null)
      {
        throw new InvalidOperationException("You need to create an instance of derrived DeviceSoftware before you can create TestABPMs");
      }

      this.software = ANDSoftware.Instance;
    }


    // Needs to be overridden to show we can review
    public override bool CanReview
    {
      get { return false; }
    }

    // Gets the status of this ABPM
    public override DeviceInterfaces.Test.StateEnum State
    {
      get
      {
        // The state comes only from the stored data files. The "pdf" entry is added last in
        // AddFilesAndFinish, so a run that fails earlier leaves the test READY.
        if (this.DataFiles.ContainsKey("pdf"))
        {
          return DeviceInterfaces.Test.StateEnum.READ;
        }
        else
        {
          return DeviceInterfaces.Test.StateEnum.READY;
        }
      }
    }

    // Needs to be overridden to get the software (eg HeartSmart)
    public override DeviceInterfaces.DeviceSoftware Software
    {
      get { return software; }
    }

    // Apply the gender validation
    protected override BobsMethods.Limit<DeviceInterfaces.SexEnum> GenderValidation
    {
      get
      {
        return DeviceInterfaces.PatientInfo.SPECIFIC_GENDER;
      }
    }

    // Apply the datetime validation
    protected override BobsMethods.Limit<DateTime> BirthDateValidation
      => new RangeLimit<DateTime>(true, DateTime.Today.AddYears(-150), true, DateTime.Today, true);



    // Test Interface

    // Reviews the test
    public override bool Review()
    {
      throw new NotImplementedException("Reviews not implemented for AND Medical software");
    }

    // Performs the test
    public override bool Perform()
    {
      Diagnostic.Log("Perform");

      // Cancelling the instruction dialog returns before any folder, file or process is touched.
      using (var instructionForm = new InstructionForm())
      {
        if (instructionForm.ShowDialog() == DialogResult.Cancel)
        {
          return false;
        }
      }

      // The splash stays up from validation until the main window is detected, and is disposed
      // when the block exits, including on an early return.
      using (MiniSplashManager.Create(null, "Preparing Test"))
      {
        // Checks that we can perform
        CheckStateReady();
        if (!IsPatientValid())
        {
          return false;
        }

        // create Temp output folder if required
        CreateNecessaryDirectories(new string[] {TempPath});

        // Archiving must happen before DateOfStart is set and the application runs, or older PDFs
        // and CSVs in TempPath could be picked as this run's output.
        ArchiveTempFiles();

        // get the software ready for import
        this.DateOfStart = DateTime.UtcNow;

        // DateOfStart is taken before this call, so any file the application writes afterwards
        // passes the freshness check.
        this.OpenSoftware();


        // initialise, fail if it takes too long for window to open
        PerformWPH = new WaitHelperNS.WaitProcessHelper(process);
        // WhenProcessOpen returning false ends Perform with false. Inside it, the code waits up to
        // 15 s for input idle and then polls until the main window appears.
        if (!PerformWPH.WhenProcessOpen(() =>
          {
            process.WaitForInputIdle(15000);
            Diagnostic.Log("waiting for main window trigger");
            PerformWPH.WaitForTrigger(() => UIAutomation.IsMainWindowOpen(process));
          })
        )
        {
          return false;
        }
      }



      string action = null;
      // WaitTillExists keeps polling until GetActionInitOrRead gives a result, which selects the
      // branch below.
      if (!PerformWPH.WhenProcessOpen((Func<bool>)(() =>
            {
              action = PerformWPH.WaitTillExists(() => UIAutomation.GetActionInitOrRead(this.process));
              return true;
            })))
      {
        return false;
      }

      if (action.Equals("init"))
      {
        return PerformInit(process);
      }
      else if (action.Equals("read"))
      {
        return PerformRead(process);
      }
      else
      {
        // The message names the windows, but the check is on the action string, which must be
        // exactly "init" or "read".
        throw new InvalidOperationException("importWindow name must be '244 Setting' or 'Patient Info'");
      }
    }

    protected bool PerformInit(Process process)
    {
      Diagnostic.Log("PerformInit");
      using (MiniSplashManager.Create(null, "Programming The Device"))
      {
        // In init mode no files are imported, so the recording start is simply now. TestDateTime
        // is given the same value and the state stays READY.
        this.StartRecordingDateTime = DateTime.UtcNow;
        TestDateTime = this.StartRecordingDateTime;

        this.CloseSoftwareInit();
        return true;
      }
    }

    protected bool PerformRead(Process process)
    {
      Diagnostic.Log("PerformRead");

      // Enters the patient details into the import window once it exists, then confirms the "Get
      // File Success" dialog with OK.
      if (!PerformWPH.WhenProcessOpen(() =>
            {
              using (MiniSplashManager.Create(null, "Entering Patient Details"))
              {
                UIAutomation.StartEnterPatientDetails(PerformWPH.WaitTillExists(() => UIAutomation.GetReadImportWindow(process)), this);
              }
              UIAutomation.WaitForDialogAndClick(this.PerformWPH, false, "Get File Success", "OK");
            }
          ))
      {
        return false;
      }


      using (MiniSplashManager.Create(null, "Saving Test Results"))
      {
        // After saving, each file type is polled for up to 30 s until a file written after
        // DateOfStart appears. A timeout throws instead of returning false.
        if (!PerformWPH.WhenProcessOpen(() =>
          {
            UIAutomation.SavePDFAndCSV(PerformWPH, TempPath);
            UIAutomation.WaitForFileSaveSuccess(PerformWPH);

            OutputPDFPath = PerformWPH.WaitTillExists(() => GetRecentExistingFilePath(TempPath, "pdf"), timeoutMilliSeconds: 30000,
              timeoutAction: WaitHelper.ThrowTimeout("Finding recent existing pdf"));

            OutputCSVPath = PerformWPH.WaitTillExists(() => GetRecentExistingFilePath(TempPath, "csv"), timeoutMilliSeconds: 30000,
              timeoutAction: WaitHelper.ThrowTimeout("Finding recent existing csv"));
          }
            ))
        {
          return false;
        }

        // The application is closed before the files are read so it can release its handles on
        // them.
        CloseSoftware();

        AddFilesAndFinish();
      }
      return true;
    }

    protected void AddFilesAndFinish()
    {
      Diagnostic.Log("AddFilesAndFinish");

      // wait till files are not locked
      var outFilePaths = new List<string>() {OutputPDFPath, OutputCSVPath};

      // Waits up to 30 s until both outputs can be opened for reading, and throws on timeout. A
      // missing file counts as locked, so it also waits for files that do not exist yet.
      var wph = new WaitHelper();
      wph.WaitForTrigger(() => FilesUnlockedTrigger(outFilePaths), 30000, WaitHelper.ThrowTimeout("Ensuring all outfiles unlocked"));

      // The name and time checks run before AddFile, so a mismatch throws before anything is
      // stored.
      ConfirmPatientAndSetTimeFromCSV();

      using (FileStream fs = new FileStream(OutputCSVPath, FileMode.Open, FileAccess.Read))
      {
        // The CSV is added before the PDF because adding the PDF is what switches State to READ.
        AddFile("csv", Misc.WringStream(fs, 2000));
      }
      using (FileStream fs = new FileStream(OutputPDFPath, FileMode.Open, FileAccess.Read))
      {
        AddFile("pdf", Misc.WringStream(fs, 2000));
      }
      // Copies the CSV-derived TestDateTime into StartRecordingDateTime and stamps DateCollected
      // with the import time.
      SaveTimes();
    }

    /// <summary>
    /// Pads a one-digit hour and adds 59 seconds, so "9:30" becomes "09:30:59" and "14:05" becomes
    /// "14:05:59". Other lengths only get the suffix.
    /// </summary>
    private string ToHMS(string hoursAndMinutes)
    {
      if (hoursAndMinutes.Length == 4) hoursAndMinutes = "0" + hoursAndMinutes;
      return hoursAndMinutes + ":59";
    }

    protected void ConfirmPatientAndSetTimeFromCSV()
    {
      Diagnostic.Log("ConfirmPatientAndSetTimeFromCSV");

      string outputCSVLastPatientName = null;
      string testDateTimeString = null;

      // Reads the CSV line by line with two flags. The line after a "PATIENT NAME" row gives the
      // name, and the line after a "DATE" row gives the date (first field) and time (second
      // field), after which reading stops. For example, first field D and second field "9:30" give
      // "D 09:30:59".
      using (StreamReader reader = new StreamReader(this.OutputCSVPath))
      {
        string currentLine;
        bool isNextPatient = false;
        bool isNextTestDate = false;
        while ((currentLine = reader.ReadLine()) != null)
        {
          // Removes the first and last character of every field, on the assumption that each field
          // is wrapped in quotes. A field shorter than two characters is kept as it is.
          var valueStrings = currentLine.Split(',').ToList().Select(item => item.Length >= 2 ? item.Substring(1, item.Length - 2) : item).ToList();
          
          // The flag is checked before the header test so that it applies to the following line,
          // not to the header itself. If several name headers come before DATE, the last one wins.
          if (isNextPatient)
          {
            outputCSVLastPatientName = valueStrings[0];
            isNextPatient = false;
          }

          if (valueStrings[0].Equals("PATIENT NAME"))
          {
            isNextPatient = true;
          }


          if (isNextTestDate)
          {
            testDateTimeString = valueStrings[0] + " " + ToHMS(valueStrings[1]);
            break;
          }

          if (valueStrings[0].Equals("DATE"))
          {
            isNextTestDate = true;
          }
        }
      }

      // The comparison is exact and case-sensitive against "FirstName LastName". If no name row
      // was found, the value is null and this throws.
      if (!(FirstName + " " + LastName).Equals(outputCSVLastPatientName))
      {
        throw new DeviceException("ERROR: The patient name from ABPM Data Manager does not match the patient name in VALRARIX. It is possible that the download window was closed at the wrong time or the patient demographics had been changed during the download operation. The report has not been imported, please try downloading again.");
      }

      try
      {
        Diagnostic.Log("dateString=" + testDateTimeString);
        // If no DATE row was found, the string is null and ParseExact throws. That error, like a
        // wrong format, is caught below and turned into a DeviceException. The parsed value is
        // taken as local time and converted to UTC with the current zone.
        var localTime = DateTime.ParseExact(testDateTimeString, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        var utcTime = TimeZone.CurrentTimeZone.ToUniversalTime(localTime);

        this.TestDateTime = utcTime;
      }
      catch (Exception e)
      {
        Diagnostic.Log(e.Message);
        throw new DeviceException("ERROR: The test was interrupted as VALRARIX can't retrieve a start time from the output files");
      }
    }

    // Gets any device specific extra details and serializes them for storage
    public override byte[] GetExtraDetails()
    {
      Diagnostic.Log("GetExtraDetails");

      using (var stream = new MemoryStream())
      using (var writer = new BlobWriter(2, stream))
      {
        // The blob holds a single zero byte. SetExtraDetails reads exactly one byte with the same
        // writer and reader argument, so the two stay in step.
        writer.Write((byte)0); // placeholder
        return stream.ToArray();
      }
    }

    // Sets any device specific extra details, these are deserialized from storage
    public override void SetExtraDetails(byte[] serializedExtraData)
    {
      Diagnostic.Log("SetExtraDetails");

      using (var stream = new MemoryStream(serializedExtraData))
      using (var reader = new BlobReader(2, stream))
      {
        byte dummy = reader.ReadByte(); // placeholder
      }
    }

    // Returns an array of key extensions where the data can be exported
    public override string[] GetAvailableExportedFileTypes()
    {
      return new[] { "pdf", "csv" }; // cannot export a UDI and can't edit datafile content
    }

    /// <summary>
    /// Exits through the application's own exit control, waits up to 30 s, and then kills the
    /// process. If the process is already gone, this returns without disposing it.
    /// </summary>
    public void CloseSoftwareInit()
    {
      Diagnostic.Log("CloseSoftwareInit");
      if (process == null || process.HasExited)
      {
        return;
      }

      UIAutomation.ClickExitSoftware(this.PerformWPH);

      process.WaitForExit(30000);
      if (!process.HasExited)
      {
        try
        {
          Diagnostic.Log("  pre Kill");
          process.Kill();
        }
        catch
        {
          Diagnostic.Log("  Kill failed, possible process was disposed already");
        }
      }
      process.Dispose();
    }
    public void CloseSoftware()
    {
      Diagnostic.Log("CloseSoftware");
      if (process == null || process.HasExited)
      {
        return;
      }

      // Asks the application to close, then answers "Save before quit?" with Yes and "Save
      // Success" with OK. Each dialog is given 2 s to appear and is skipped if it does not.
      process.CloseMainWindow();

      PerformWPH.WhenProcessOpen(() =>
        {
          var dialog = PerformWPH.WaitTillExists(() => UIAutomation.GetDialog(process, false, "Save before quit?"), timeoutMilliSeconds: 2000);
          if (dialog != null)
          {
            dialog.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Yes")).Click();
            var saveSuccessWindow = PerformWPH.WaitTillExists(() => UIAutomation.GetDialog(process, false, "Save Success"), timeoutMilliSeconds: 2000);
            if (saveSuccessWindow != null)
            {
              saveSuccessWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "OK")).Click();
            }
          }
        });

      Diagnostic.Log("  Waiting For Exit");
      process.WaitForExit(30000);
      // A process still running after 30 s is killed. A failed kill is only logged, and the
      // process is disposed either way.
      if (!process.HasExited)
      {
        try
        {
          Diagnostic.Log("  pre Kill");
          process.Kill();
        }
        catch
        {
          Diagnostic.Log("  Kill failed, possible process was disposed already");
        }
      }
      process.Dispose();
    }


    protected virtual void CheckStateReady()
    {
      Diagnostic.Log("CheckStateReady");
      // Refuses a second Perform once a PDF has been stored.
      if (this.State == StateEnum.READ)
      {
        throw new InvalidOperationException("Cannot perform an " + this.GetType().Name + " if it has already been performed.");
      }
    }

    protected virtual bool IsPatientValid()
    {
      Diagnostic.Log("IsPatientValid");
      DeviceInterfaces.DemographicEnum reason;
      // The patient is valid only if Validate returns true and also reports no demographic reason.
      bool valid = this.Validate(out reason) && reason == DeviceInterfaces.DemographicEnum.None;
      if (!valid && DeviceInterfaces.IOManager.IsDiagnostic)
      {
        Diagnostic.Log("{0} fails with {1}", nameof(this.Validate), reason);
      }
      return valid;
    }

    /// <summary>
    /// Creates each folder if needed and checks read and write access. It also does this for the
    /// diagnostic folder in diagnostic mode and for ArchivePath, so archiving can copy into it.
    /// </summary>
    private void CreateNecessaryDirectories(string[] outputDirectories)
    {
      foreach (string outputDirectory in outputDirectories)
      {
        if (!Directory.Exists(outputDirectory))
        {
          Directory.CreateDirectory(outputDirectory);
        }
        CheckPermissions(outputDirectory);
      }

      if (DeviceInterfaces.IOManager.IsDiagnostic)
      {
        if (!Directory.Exists(DeviceInterfaces.IOManager.DiagnosticDirectory))
        {
          Directory.CreateDirectory(DeviceInterfaces.IOManager.DiagnosticDirectory);
        }
        CheckPermissions(DeviceInterfaces.IOManager.DiagnosticDirectory);
      }

      if (!Directory.Exists(ArchivePath))
      {
        Directory.CreateDirectory(ArchivePath);
      }
      CheckPermissions(ArchivePath);
    }

    protected virtual void CheckPermissions(string folder)
    {
      try
      {
        // Any failure to list the folder is reported as missing read permission.
        Directory.GetFiles(folder, "*.*"); // checks read permission
      }
      catch
      {
        throw new DeviceException("Folder " + folder + " does not have read permission");
      }
      try
      {
        // Write access is checked by creating and deleting test.txt. A file of that name already
        // in the folder is overwritten and then removed.
        string testFile = folder + @"\test.txt";
        using (StreamWriter sw = new StreamWriter(testFile, false))
        { }
        File.Delete(testFile);
      }
      catch
      {
        throw new DeviceException("Folder " + folder + " does not have write permission");
      }
    }

    protected void ArchiveTempFiles()
    {
      Diagnostic.Log("ArchiveTempFiles");

      foreach (var path in Directory.GetFiles(TempPath, "*.*"))
      {
        var dateTime = (new FileInfo(path)).LastWriteTime;
        // The archive name is the last write time as yyMMdd, "T", HHmmss, followed by the original
        // name. For example, report.pdf last written at 14:05:09 gets the prefix "…T140509".
        // File.Copy does not overwrite, so an existing archive file with the same name throws.
        var archiveFileName = String.Format("{0:yyMMddTHHmmss}", dateTime) + Path.GetFileName(path);
        File.Copy(path, Path.Combine(ArchivePath, archiveFileName));
        File.Delete(path);
      }
    }

    protected void OpenSoftware()
    {
      Diagnostic.Log("OpenSoftware");

      // is the software already open?
      process = ANDSoftware.Instance.GetProcess();

      if (process == null)
      {
        Diagnostic.Log("  OpenSoftware about to open application");
        // start the process as it is not running
        process = new Process();

        // RunPath is the executable path found by ANDSoftware.IsInstalled. The working directory
        // is set to its folder, and the file name is its leaf.
        process.StartInfo.WorkingDirectory = Path.GetDirectoryName(ANDSoftware.Instance.RunPath);
        process.StartInfo.FileName = Path.GetFileName(ANDSoftware.Instance.RunPath);
        process.EnableRaisingEvents = true;


        process.Start();
      }
      else if (!Win32.BringToFront(process.MainWindowHandle))
      {
        Diagnostic.Log("  Failed to bring window to front");
        throw new System.ComponentModel.Win32Exception();
      }
    }

    //It needs to be not just there but new as well
    protected bool RecentFilesExistTrigger(List<string> requiredFilePaths)
    {
      Diagnostic.Log("RecentFilesExistTrigger");
      var filePathsNow = Directory.GetFiles(TempPath, "*.*");
      foreach (var rfp in requiredFilePaths)
      {
        if (!filePathsNow.Contains(rfp))
        {
          Diagnostic.Log("false: " + rfp + " does not exist yet");
          return false;
        }
        FileInfo file = new FileInfo(rfp);
        DateTime createTime = file.LastWriteTimeUtc;
        if (createTime < DateOfStart.ToUniversalTime())
        {
          Diagnostic.Log($"false: {rfp} not up to date {createTime} < {DateOfStart.ToUniversalTime()}");
          return false;
        }
      }

      return true;
    }

    // wait until the filepaths exist and are unlocked
    protected bool FilesUnlockedTrigger(List<string> requiredFilePaths)
    {
      Diagnostic.Log("FilesUnlockedTrigger");

      // Gets the first locked path, or null when every path can be opened.
      var lockedFilePath = requiredFilePaths.FirstOrDefault(filePath => IsFileLocked(filePath));
      if (lockedFilePath == null)
      {
        return true;
      }
      Diagnostic.Log("  false: " + lockedFilePath + " is in use");
      return false;
    }



    /// <summary>
    /// Opens the file for reading while allowing other readers and writers. An IOException, which
    /// includes file not found, counts as locked, while other exceptions such as access denied are
    /// passed to the caller.
    /// </summary>
    private bool IsFileLocked(string filePath)
    {
      try
      {
        FileInfo file = new FileInfo(filePath);
        using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          stream.Close();
        }
      }
      catch (IOException)
      {
        //the file is unavailable because it is:
        //still being written to
        //or being processed by another thread
        //or does not exist (has already been processed)
        return true;
      }

      //file is not locked
      return false;
    }



    protected void SaveTimes()
    {
      Diagnostic.Log("SaveTimes");

      this.DateCollected = DateTime.UtcNow;
      this.StartRecordingDateTime = TestDateTime;
    }



    /// <summary>
    /// Starts from the year difference minus one and adds one if today's month is later than the
    /// birth month, or is the same month on or after the birth day. The &amp;&amp; binds more
    /// tightly than ||, which gives that grouping. Uses the local date.
    /// </summary>
    public int GetAge()
    {
      var today = DateTime.Now;
      int patientYearsOld = today.Year - BirthDate.Year - 1; // default to one year less
      int birthdayBonus;
      if ((today.Month > BirthDate.Month) || (today.Month == BirthDate.Month) && today.Day >= BirthDate.Day)
      {
        birthdayBonus = 1; // bonus if today is birthday or later in year than birthday 
      }
      else
      {
        birthdayBonus = 0; // no bonus
      }
      return patientYearsOld + birthdayBonus;
    }



    /// <summary>
    /// Returns the TempPath file with the newest LastWriteTimeUtc, keeping the earlier-listed file
    /// on ties. It returns null when there is no match or the newest file predates DateOfStart,
    /// which keeps WaitTillExists polling. A three-letter pattern such as "*.pdf" also matches
    /// longer extensions on Windows.
    /// </summary>
    protected string GetRecentExistingFilePath(string folderPath, string fileExtension)
    {

      Diagnostic.Log("GetRecentExistingFilePath");
      Diagnostic.Log("  searching " + folderPath + " for type " + fileExtension);

      var filePaths = Directory.GetFiles(folderPath, "*." + fileExtension);
      if (filePaths.Length == 0)
      {
        Diagnostic.Log("  null: no " + fileExtension + " file generated yet");
        return null;
      }

      var mostRecentFilePath = filePaths[0];
      if (filePaths.Length > 1)
      {
        for (var i = 1; i < filePaths.Length; i++)
        {
          var thisFileInfo = new FileInfo(filePaths[i]);
          if (thisFileInfo.LastWriteTimeUtc > (new FileInfo(mostRecentFilePath)).LastWriteTimeUtc)
          {
            mostRecentFilePath = filePaths[i];
          }
        }
      }


      var mostRecentFileInfo = new FileInfo(mostRecentFilePath);

      if (mostRecentFileInfo.LastWriteTimeUtc < DateOfStart.ToUniversalTime())
      {
        Diagnostic.Log($"  null: {mostRecentFilePath} not up to date {mostRecentFileInfo.LastWriteTimeUtc} < {DateOfStart.ToUniversalTime()}");
        return null;
      }
      return mostRecentFilePath;
    }


  }
}
