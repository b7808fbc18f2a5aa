/*
 * Checks a cloud server for a newer package, downloads it into the temp directory with resume
 * support, checks its signature, and then may hand it to setup. Main turns command-line flags into
 * a run policy. DownloadUpdate takes a machine-wide named semaphore so that only one updater
 * proceeds at a time, shows a splash form or a silent log-only interface, and calls PerformUpdate.
 * PerformUpdate reports progress through the shared UpdateInterface and sets PackageLocation only
 * when every check passes. DownloadUpdate reads PackageLocation and AlreadyDownloadedFlag
 * afterwards to decide whether RunSetup starts the package. RunBeforeExit releases the semaphore
 * and flushes the log on the way out.
 */
using BobsMethods;
using CloudSql;
using VALRARIX.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using VALRARIX;
using System.Globalization;

namespace VALRARIX.Update
{
	public static class Program
	{
        /// <summary>
        /// The path where update downloads are stored.  replaced by program, used for testing.
        /// </summary>
        public static String UpdateDownloadDirectory { get; set; } = Path.GetTempPath();

        /// <summary>
        /// Recomputed on every read, so the log follows any later change to
        /// UpdateDownloadDirectory.
        /// </summary>
        public static String UPDATE_LOG_PATH { get { return Path.Combine( UpdateDownloadDirectory, @"lemrupdatelog.txt" ) ; } }

        /// <summary>
        /// Copied from the --silent flag in DownloadUpdate; it selects SilentSetup over the splash
        /// form and suppresses the exception message box.
        /// </summary>
        private static Boolean RunSilently = false;
        private static Semaphore UpdateSemaphore = null;
        /// <summary>
        /// Set only after WaitOne succeeds, so RunBeforeExit releases only a count this process
        /// actually holds.
        /// </summary>
        private static Boolean TookSemaphore = false;
        /// <summary>
        /// True only when the final package file already existed before this run, which is what the
        /// IfAlreadyDownloaded policy checks.
        /// </summary>
        private static Boolean AlreadyDownloadedFlag = false;
        private static ISetup UpdateInterface = null;
        /// <summary>
        /// Stays null unless PerformUpdate reaches its end, after a version check, a download or
        /// reuse of an existing file, and a passing signature check.
        /// </summary>
        private static String PackageLocation = null;

        /// <summary>
        /// Final cleanup, called from the finally in DownloadUpdate and from the AppDomain branch
        /// of the exception handler.
        /// </summary>
        private static void
        RunBeforeExit()
        {
            Shared.LoggingNote( Shared.NoteLogType.INFORMATION , false , "VALRARIXUpdate.exe ends with {0}" , Environment.ExitCode ) ;
            Shared.FlushLogger();
            // Only the WinForms handler is detached; the AppDomain subscription made in Main stays
            // in place.
            Application.ThreadException -= _HandleUnhandledException ;
            if( UpdateSemaphore != null )
            {
                // Releasing a semaphore whose count is already at its maximum of 1 throws
                // SemaphoreFullException, so a process that never took it must skip Release.
                if( TookSemaphore )
                {
                    UpdateSemaphore.Release();
                }
                UpdateSemaphore.Dispose() ;
            }
        }

		/// <summary>
		/// Serves both Application.ThreadException and AppDomain.UnhandledException, telling them
		/// apart by the type of the event arguments.
		/// </summary>
		private static void
		_HandleUnhandledException( Object sender , EventArgs e )
		{
            Environment.ExitCode = 1 ;
            Boolean exitAppDomain = false ;
            Exception ex = null ;

            // WinForms thread exceptions leave the process able to shut down normally through
            // Application.Exit.
            if( e is ThreadExceptionEventArgs tex )
            {
                ex = tex.Exception ;
            }
            else if( e is UnhandledExceptionEventArgs uex )
            {
                // An AppDomain-level exception means the process is terminating, so the handler
                // runs cleanup itself and forces an exit.
                ex = (Exception)uex.ExceptionObject ;
                exitAppDomain = true;
            }

            try {
                if( ex == null )
                {
                    // Returning here still runs the finally block below, so the process exits even
                    // when no exception object was found.
                    return ;
                }

                Shared.ReportError( ex , false , "" , true ) ;

                if( !RunSilently )
                {
                    MessageBox.Show( ex.ToString() ) ;
                }

                // Cleanup runs here only on the AppDomain path; on the WinForms path,
                // Application.Exit lets Main's call chain unwind.
                if( exitAppDomain )
                {
                    RunBeforeExit();
                }
            } catch {
            } finally {
                // The empty catch above guarantees that a failure while reporting or showing the
                // box cannot prevent this exit.
                if( exitAppDomain )
                {
                    Environment.Exit( Environment.ExitCode ) ;
                }
                else
                {
                    Application.Exit();
                }
            }
		}

        private static void 
        Main( String[] args )
        {
            // Both handlers are registered before any flag parsing, so the
            // InvalidOperationException thrown for conflicting flags is reported and sets exit
            // code 1.
            AppDomain.CurrentDomain.UnhandledException += _HandleUnhandledException ;
			Application.ThreadException += _HandleUnhandledException ;

            String argString = String.Empty ;
            Misc.AddToArgsString( ref argString , args ) ;
            Shared.LoggingNote( Shared.NoteLogType.INFORMATION , false , "VALRARIXUpdate.exe starts (" + Shared.CurrentVersion + ")(" + argString + ")" ) ;

            // Checked here and again in DownloadUpdate; returning here skips the semaphore and
            // RunBeforeExit entirely.
            if( Shared.IsSetupLocked )
            {
                Shared.LoggingNote( Shared.NoteLogType.INFORMATION , false , "VALRARIXUpdate.exe ends (setup locked)" ) ;
                return;
            }
            
            // Matching is exact and case-sensitive against whole arguments, so "--Silent" or
            // "--silent=1" does not count.
            Boolean runSilently = args.Contains( "--silent" );
            Boolean isDoNotRunApplicable = args.Contains( "--do-not-run-package" );
            Boolean isRunApplicableIfDownloaded = args.Contains( "--run-package-if-already-present" );
            if( isDoNotRunApplicable && isRunApplicableIfDownloaded )
            {
                throw new InvalidOperationException( "Cannot have both --do-not-run-package and --run-package-if-already-present" );
            }
            // Without either run flag the package is always run; for example, "--silent
            // --do-not-run-package" downloads silently and never runs it.
            Shared.RunSetupPackageEnum runSetupPackage = Shared.RunSetupPackageEnum.Always;
            if( isDoNotRunApplicable )
            {
                runSetupPackage = Shared.RunSetupPackageEnum.DoNotRun;
            }
            else if( isRunApplicableIfDownloaded )
            {
                runSetupPackage = Shared.RunSetupPackageEnum.IfAlreadyDownloaded;
            }
            DownloadUpdate( runSilently , runSetupPackage );
        }

		private static void 
		DownloadUpdate( Boolean runSilently , Shared.RunSetupPackageEnum allowRunPackage )
		{
            RunSilently = runSilently ;

            if( Shared.IsSetupLocked )
            {
                Shared.LoggingNote( Shared.NoteLogType.INFORMATION , false , "DownloadUpdate ends (setup locked)" ) ;
                return ; // setup locked.
            }

            try {
                Boolean success ;
                // The "Global\" prefix makes the semaphore visible across sessions, and
                // initialCount 1 with maximumCount 1 makes it behave as a single machine-wide
                // lock.
                UpdateSemaphore = new Semaphore( initialCount: 1 , maximumCount: 1 , name: @"Global\VALRARIXUpdateSemaphore" , out success , semaphoreSecurity: Shared.DesiredSemaphoreSecurity );

                // A timeout of 0 makes the wait a non-blocking test: if another process holds the
                // count, this run returns at once and the finally still calls RunBeforeExit.
                if( !UpdateSemaphore.WaitOne(0) )
                {
                    return ; // can't take semaphore; setup might be progressing?
                }

                TookSemaphore = true ;

                // The splash form gets its step icons through static properties assigned before
                // SplashAsync creates it.
                if( !RunSilently )
                {
                    SetupForm.CurrentItemImage = Resources.Gear ;
                    SetupForm.FailureImage = Resources.CircleCross ;
                    SetupForm.SuccessImage = Resources.CircleTick ;
                    SetupForm.UnfinishedItemImage = Resources.Right ;

                    UpdateInterface = SetupForm.SplashAsync("Update" , UPDATE_LOG_PATH , Resources.Box , Shared.FormIcon ) ;
                }
                else
                {
                    UpdateInterface = new SilentSetup( UPDATE_LOG_PATH ) ;
                }
                UpdateInterface.AddNote( String.Format( "Update version {0} (run package: {1}" , Shared.CurrentVersion , allowRunPackage ) );

                // The finally concludes and disposes the interface even if PerformUpdate throws,
                // and each step has its own try so one failure cannot skip the next.
                try {
                    PerformUpdate() ;
                } finally {
                    try {
                        UpdateInterface.ConcludeAsync().Wait() ;
                    } catch( Exception ex ) {
                        try {
                            Shared.ReportError( ex , false , "" , true ) ;
                        } catch {
                        }
                    }
                    try {
                        UpdateInterface.Dispose() ;
                    } catch( Exception ex ) {
                        try {
                            Shared.ReportError( ex , false , "" , true ) ;
                        } catch {
                        }
                    }
                    // Cleared so that nothing later in this method uses a disposed interface.
                    UpdateInterface = null;
                }

                Shared.LoggingNote( Shared.NoteLogType.DEBUG , "Package location = " + Misc.WriteStringOrNull( PackageLocation ) ) ;
                // A null PackageLocation means PerformUpdate stopped early: no update, an error,
                // or a failed signature check.
                if( PackageLocation != null )
                {
                    // DoNotRun never starts setup. IfAlreadyDownloaded starts it only for a
                    // package found complete at the start; a package fetched during this run is
                    // left for a later invocation.
                    if( allowRunPackage == Shared.RunSetupPackageEnum.Always
                        || (
                            allowRunPackage == Shared.RunSetupPackageEnum.IfAlreadyDownloaded
                            && AlreadyDownloadedFlag
                        )
                    )
                    {
                        RunSetup() ;
                    }
                }
            } finally {
                // This finally covers every path after the setup-lock check, including the early
                // return when the semaphore is busy.
                RunBeforeExit() ;
            }
		}

        /// <summary>
        /// Runs two UI steps, the update check and the download, and closes each with a message and
        /// a success flag. Every failure ends in FinishStep(..., false) and a return, and any
        /// exception is caught below and reported the same way.
        /// </summary>
        private static void 
        PerformUpdate()
        {
            // Disposed in the outer finally, and all network calls block on .Result, so the method
            // is fully synchronous.
            HttpClient httpClient = new HttpClient();
            try {
                UpdateInterface.SetSteps( new string[]{ "Check for update" , "Download update" } ) ;

                String updateCheckResultString;
                // The body is form-encoded: a fixed program name plus the computer ID hex-encoded
                // through Misc.bin2hex.
                using( HttpResponseMessage updateCheckResult = httpClient.PostAsync( CloudSqlMisc.CloudServer + "cloud/GetVersionInformation.php" , new StringContent( String.Format( "program=valrarix&device={0}" , Misc.bin2hex( Shared.ComputerID ) ) , System.Text.Encoding.UTF8 , "application/x-www-form-urlencoded" )  ).Result )
                {
                    if( updateCheckResult == null )
                    {
                        UpdateInterface.FinishStep( "Update check returned null" , false ) ;
                        return ; // can't check for updates
                    }
                    HttpStatusCode updateCheckStatus = updateCheckResult.StatusCode;
                    if( updateCheckStatus != HttpStatusCode.OK )
                    {
                        UpdateInterface.FinishStep( String.Format( "Returned status-code of {0}" , updateCheckStatus ) , false ) ;
                        return ; // can't check for updates
                    }
                    updateCheckResultString = updateCheckResult.Content.ReadAsStringAsync().Result;
                }
                // The reply is a comma-separated line. It starts with "false," followed by a
                // message, or "true," followed by the package URL and the offered version. The
                // prefix test ignores case.
                if( updateCheckResultString.StartsWith( "false," , true , CultureInfo.CurrentCulture ) )
                {
                    // No update.
                    UpdateInterface.FinishStep( updateCheckResultString.Substring( "false,".Length ) , false );
                    return ;
                }
                if( !updateCheckResultString.StartsWith( "true," , true , CultureInfo.CurrentCulture ) )
                {
                    // Odd result
                    UpdateInterface.FinishStep( "Update check information invalid: " + updateCheckResultString , false );
                    return ;
                }
                UpdateInterface.UpdateStep( "Are we up-to-date?" ) ;
                // Fields 1 and 2 are read without a count check; a reply such as "true,x" makes
                // the indexing throw, which the catch below reports as an exception.
                String[] updateCheckInfo = updateCheckResultString.Split( new char[] { ',' } );

                String updateHref = updateCheckInfo[1];
                string offeredVersionString = updateCheckInfo[2] ;
                // The installed version is read from the file at Shared.SETUP_PATH rather than
                // from the running executable.
                BobsMethods.FourPartVersion desiredVersion = FourPartVersion.FromFile( Shared.SETUP_PATH );
                BobsMethods.FourPartVersion offeredVersion = new FourPartVersion( offeredVersionString );
                Shared.LoggingNote( Shared.NoteLogType.DEBUG , "Update: SETUP_PATH = " + Misc.WriteStringOrNull( Shared.SETUP_PATH ) ) ;
                Shared.LoggingNote( Shared.NoteLogType.DEBUG , "Update: offeredVersion = " + Misc.WriteStringOrNull( offeredVersion ) ) ;
                if( offeredVersion.CompareTo( desiredVersion ) <= 0 )
                {
                    // We have the offered version or greater.
                    UpdateInterface.FinishStep( "We have the offered version or greater" , true ) ;
                    return;
                }

                Boolean isSubVersMarked = Shared.IsPackageVersionUnmarked( offeredVersion ) ;
                // The download continues only when Shared.IsPackageVersionUnmarked returns true
                // for the offered version.
                if( !isSubVersMarked )
                {
                    // Offered version is not marked for download, so we'll leave it alone
                    UpdateInterface.FinishStep( "The desired update is marked for manual install only" , true ) ;
                    return ;
                }

                // Download

                UpdateInterface.FinishStep( "A newer version is available" , true ) ;
                UpdateInterface.UpdateStep( "Checking for download" ) ;

                // The file name is everything after the last '/' of the URL, so ".../dl/pkg.exe"
                // becomes "pkg.exe" in the temp directory. A URL with no '/' gives index -1 + 1 =
                // 0 and keeps the whole string.
                String offeredDownloadLocation = Path.Combine( Path.GetTempPath() , updateHref.Substring( updateHref.LastIndexOf( '/' ) + 1 ) ) ;
                string offeredPartialDownloadLocation = offeredDownloadLocation + ".part" ;

                // The final name is created only by the move after a length check, so an existing
                // file counts as a complete earlier download.
                if( !File.Exists( offeredDownloadLocation ) )
                {
                    UpdateInterface.UpdateStep( "Downloading new version" ) ;
                    Boolean couldRange = false ;
                    HttpRequestMessage packageDownloadRequest = new HttpRequestMessage( HttpMethod.Get , updateHref );
                    if( File.Exists( offeredPartialDownloadLocation ) )
                    {
                        // An open-ended range starting at the current part length asks only for
                        // the missing bytes; a 400-byte part file sends "bytes=400-".
                        packageDownloadRequest.Headers.Range = new RangeHeaderValue( new FileInfo( offeredPartialDownloadLocation ).Length , null );
                        couldRange = true ;
                    }
                    Stream stream = null ;
                    FileStream partialPackageFileStream = null ;
                    Int64? packageDownloadLength ;
                    Int64 actualPackageLength;
                    try
                    {
                        using( HttpResponseMessage packageDownload = httpClient.SendAsync(packageDownloadRequest).Result)
                        {
                            HttpStatusCode packageDownloadStatus = packageDownload.StatusCode;
                            // A 200 reply carries the whole file even when a range was requested,
                            // so the part file is truncated and rewritten from zero.
                            if( packageDownloadStatus == HttpStatusCode.OK )
                            {
                                if( couldRange )
                                {
                                    Shared.LoggingNote( Shared.NoteLogType.WARNING , "Couldn't get partial package download" ) ;
                                }
                                partialPackageFileStream = new FileStream( offeredPartialDownloadLocation , FileMode.Create , FileAccess.Write );
                            }
                            else if( packageDownloadStatus == HttpStatusCode.PartialContent )
                            {
                                // Append opens the stream positioned at the end of the existing
                                // bytes, which the expected-length sum below depends on.
                                partialPackageFileStream = new FileStream( offeredPartialDownloadLocation , FileMode.Append , FileAccess.Write );
                            }
                            else
                            {
                                UpdateInterface.FinishStep(String.Format("Download failed with {0}", packageDownloadStatus), false);
                                // Returning here leaves any part file in place, so a later run can
                                // try to resume from it.
                                return; // couldn't download program package.
                            }
                            // Content-Length covers only this response: after a resume it is the
                            // remaining bytes, so the bytes already on disk are added to it.
                            packageDownloadLength = packageDownload.Content.Headers.ContentLength + partialPackageFileStream.Position;
                            stream = packageDownload.Content.ReadAsStreamAsync().Result;
                            // The response body is streamed to disk instead of buffered in memory.
                            stream.CopyTo( partialPackageFileStream );
                        }
                    } finally {
                        if( stream != null )
                        {
                            stream.Dispose();
                        }
                        if( partialPackageFileStream != null )
                        {
                            partialPackageFileStream.Dispose();
                        }
                    }
                    // Measured after both streams are disposed, so all written bytes are flushed
                    // to the file.
                    actualPackageLength = new FileInfo(offeredPartialDownloadLocation).Length;
                    // A failed check leaves the ".part" file, and the next run resumes from it.
                    if(packageDownloadLength != null && packageDownloadLength != actualPackageLength)
                    {
                        Shared.LoggingNote(Shared.NoteLogType.WARNING, String.Format("Package download finished with wrong length ({0} instead of {1})", actualPackageLength, packageDownloadLength));
                        UpdateInterface.FinishStep( String.Format("Package download finished with wrong length ({0} instead of {1})" , actualPackageLength , packageDownloadLength ) , false ) ;
                        return ; // couldn't download program package.
                    }
                    // The package gets its final name only after the length matches, which keeps
                    // the existence test above meaningful.
                    File.Move( offeredPartialDownloadLocation , offeredDownloadLocation );
                    UpdateInterface.UpdateStep( "Download successful" , true ) ;
                }
                else
                {
                    AlreadyDownloadedFlag = true ;
                    UpdateInterface.UpdateStep( "Update already available" , true ) ;
                }
                // The check runs for both fresh and reused packages and compares the new file with
                // the installed setup at SETUP_PATH; only a true result lets the method go on.
                if( !Win32.IsSignedWithSignature(Shared.SETUP_PATH, offeredDownloadLocation ) )
                {
                    UpdateInterface.FinishStep( "Our signature isn't detected on new package" , false ) ;
                    Shared.LoggingNote( Shared.NoteLogType.WARNING , "Our signature isn't detected on new package" ) ;
                    return ; // couldn't get our signature off new verstion
                }
                UpdateInterface.FinishStep( "Verified package" , true ) ;

                // Setting this is the method's only success signal to DownloadUpdate.
                PackageLocation = offeredDownloadLocation ;
            } catch( Exception ex ) {
                Shared.ReportError(ex, false, "", true);
                // Braces are doubled, presumably for AddNote's format-style handling, so braces in
                // the exception text are kept as literal characters.
                UpdateInterface.AddNote( ex.ToString().Replace( "{" , "{{" ).Replace( "}" , "}}" ) );
                UpdateInterface.FinishStep("Exception occurred", false);
                return;
            } finally {
                httpClient.Dispose();
            }
        }
        
		/// <summary>
		/// Hands the verified package to setup, through the service when one is running and by
		/// starting setup directly otherwise.
		/// </summary>
		private static void 
		RunSetup()
        {
			Shared.LoggingNote( Shared.NoteLogType.DEBUG , "RunSetup starts" ) ;
            if( Shared.IsServiceRunning() )
            {
                // Don't run the service locally; just send a command to the service.

                String serviceResponse = Shared.SendServiceRequest( "-s --silent --path \"" + PackageLocation + "\"" ) ;
                if( serviceResponse != null )
                {
                    try {
                        // Reporting the service reply is best-effort; a failure here is swallowed
                        // and does not affect the exit code.
                        Shared.ReportMessage( serviceResponse , true ) ;
                    } catch {
                    }
                }
            }
            else
            {
                // No service at all; run this program.

                Shared.StartSetup( RunSilently ? Shared.UISetupStateEnum.Silent : Shared.UISetupStateEnum.Normal , PackageLocation ) ;
            }
        }
	}
}
