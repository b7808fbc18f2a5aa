using System;
using BobsMethods;
using DeviceInterfaces;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;


namespace BraraTix.ANDMedicalInterface
{

  /// <summary>
  /// An Device Software for all ANDMeddical Devices (ABPM and Spirometer)
  /// </summary>

  public class ANDSoftware : DeviceSoftware
  {
    public override string Name => "ABPM Data Manager";

    // Returns the ID of the software
    public override string ID => "ANDMedical";
    public override string Vendor => "AND Medical";

    #region Sensitive Data

    /// <summary>
    /// Searched in this order both for the installed exe and for running processes.
    /// </summary>
    private static readonly string[] PROCESS_NAMES = new[] {"AND.Client", "ABPMDataManager"};

    #endregion 

    #region Protecteds

    protected string _Version;

    protected string GetVersion
    {
      get
      {
        return GetVersionFromRunPathFileVersion();
      }
    }

    protected string GetRunPath
    {
      get
      {
        
        // Directories are tried in order for each process name. The first existing "<name>.exe"
        // wins.
        return GetRunPathFromFixedLocations(new List<string>() { @"C:\ANDTools", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ANDTools"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ANDTools"), Path.Combine(@"C:\Program Files", "ANDTools"), Path.Combine(@"C:\Program Files (x86)", "ANDTools") });
        
      }
    }
    #endregion

    // Returns the version of the software
    public override string Version
    {
      get
      {
        // The version is cached only once RunPath is known. It stays null until IsInstalled has
        // found the program.
        if (this._Version == null)
        {
          if (this.RunPath == null)
          {
            return null;
          }
          this._Version = GetVersion;
        }
        return this._Version;
      }
    }

    public string RunPath { get; protected set; }

    private bool? _IsInstalled;
    private readonly object IsInstalledLock = new object();

    public ANDSoftware(string prefix, string diagnosticDirectory = null, Action<int, string> log = null) : base(prefix, diagnosticDirectory, log)
    {
    }
    public ANDSoftware(Func<string, string> idToMedical, Func<string, string> idFromMedical,
      string diagnosticDirectory = null, Action<int, string> log = null)
      : base(idToMedical, idFromMedical, diagnosticDirectory, log)
    {

    }

    // You need to keep this the same in each derrived class
    public static ANDSoftware Instance
    {
      get
      {
        return (ANDSoftware)ANDSoftware.GetInstance(typeof(ANDSoftware));
      }
    }


    
    // Creates a new test of the specified type and returns it
    public override Test CreateTest(TestTypeEnum testType)
    {
      // Builds every Test subclass in this assembly with its parameterless constructor, stopping
      // at the first whose TestType matches.
      var types = Assembly.GetExecutingAssembly().GetTypes().Where(x => x.IsSubclassOf(typeof(Test)));
      foreach (var type in types)
      {
        var t = (Test)Activator.CreateInstance(type);
        if (t.TestType == testType)
        {
          return t; // this ends the checking of every test in every section as soon as the matching test is found
        }
      }
      throw new ArgumentException($"Cannot create a test of type {testType} using the software.");
    }

    // Returns the types of tests the software can perform
    public override TestTypeEnum[] TestTypes
    {
      get
      {
        // The HashSet removes repeats when several classes share one TestType.
        var tests = new HashSet<TestTypeEnum>();
        var types = Assembly.GetExecutingAssembly().GetTypes().Where(x => x.IsSubclassOf(typeof(Test)));
        foreach (var type in types)
        {
          var t = (Test)Activator.CreateInstance(type);
          tests.Add(t.TestType);
        }
        var TestTypes = new TestTypeEnum[tests.Count];
        int j = 0;
        foreach (var tt in tests)
        {
          TestTypes[j] = tt;
          j++;
        }
        return TestTypes;
      }
    }


    

    #region VersionNumber

    protected string GetVersionFromRunPathFileVersion()
    {
      return BobsMethods.MultiPartVersion.GetFileVersionString(this.RunPath);
    }

    #endregion

    // gets Process

    // The sessionId identifies the Remote Desktop Client session in which the process is running. If you are using Remote Desktop to connect to a computer, you can identify the user who is running a particular process. 
    // Use the sessionID to identify processes that the user ran in his or her Remote Desktop Name.

    // A sessionID of 0 identifies a service process, which runs in the context of a local system account, rather than a user account.
    public virtual Process GetProcess()
    {
      var allPossibleProcesses = new List<Process>();
      foreach (var pn in ANDSoftware.PROCESS_NAMES)
      {
        foreach (var possibleProcess in Process.GetProcessesByName(pn))
        {
          allPossibleProcesses.Add(possibleProcess);
        }
      }

      // Only processes in the caller's session are considered, so another user's copy is never
      // driven. The oldest one is kept and the rest are disposed.
      var oldestProcess = allPossibleProcesses.Where(process => process.SessionId == Process.GetCurrentProcess().SessionId).OrderBy(process => process.StartTime).FirstOrDefault();

      foreach (var process in allPossibleProcesses.Where(process => process != oldestProcess))
      {
        process.Dispose();
      }

      return oldestProcess; // the only open software
    }


    #region Devices

    // Returns true if the software is installed on this machine otherwise false
    public override bool IsInstalled()
    {
      // it is valid for the device software to be installed on multiple computers, you just need to use a file server so makes looking up config easier etc.

      try
      {
        // The lookup runs once under the lock. Later calls return the cached result, so an install
        // made after the first call is not seen.
        Monitor.Enter(IsInstalledLock);
        if (this._IsInstalled.HasValue)
        {
          return this._IsInstalled.Value;
        }
        else
        {
          // eg for HeartSmart variants we use filePath = "C:/Program Files/HeartSmart/HeartSmart.exe"
          this.RunPath = GetRunPath;
          this._IsInstalled = (this.RunPath != null);
          return this._IsInstalled.Value;
        }

      }
      finally
      {
        Monitor.Exit(IsInstalledLock);
      }
    }

    protected string GetRunPathFromFixedLocations(List<string> possibleDirectories)
    {
      foreach (var processName in ANDSoftware.PROCESS_NAMES)
      {
        foreach (var directory in possibleDirectories)
        {
          var possiblePath = Path.Combine(directory, processName);
          possiblePath += ".exe";
          Diagnostic.Log("possiblePath = " + possiblePath);
          if (File.Exists(possiblePath))
          {
            return possiblePath;
            
          }
        }
      }
      return null;
    }


   
    #endregion

    // Returns true if the software is open
    public override bool IsOpen()
    {
      Diagnostic.Log("IsOpen");

      foreach (var processName in ANDSoftware.PROCESS_NAMES)
      {
        bool gotFirst = false;
        // Any running process counts as open in any session, unlike GetProcess.
        foreach (var found in Process.GetProcessesByName(processName))
        {
          found.Dispose();
          gotFirst = true;
        }

        if (gotFirst)
        {
          return true;
        }
        
        
      }


      Diagnostic.Log("IsOpen about to return false");
      return false;
    }


  }

}
