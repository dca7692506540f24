/*
 * Runs a single-instance WPF bootstrapper that shows a splash screen, then on a thread-pool thread
 * decides whether to reuse a running launcher process, refresh the launcher executable in a
 * Staging folder, or just start it. Main loads ConfigurationSettings into a static property before
 * it queues the worker. The worker reads those settings and CurrentProcess, so the order of steps
 * in Main matters. When online, the worker compares the staged executable's size and hash with
 * values from a SOAP service, downloads and verifies a replacement when they differ, and writes
 * the replacement's config file from an embedded resource. When the worker finishes, it posts back
 * to the UI thread, which closes the splash, reports any exception and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;
using Shared;

namespace FENVITIX.Bootstrapper
{
    internal static class Program
    {
        #region members

        /// <summary>
        /// Set in Main before any other use. Its SessionId limits the launcher search and the IPC
        /// names to launchers in this Windows session.
        /// </summary>
        private static Process CurrentProcess { get; set; } // global
        /// <summary>
        /// Assigned once in Main before the worker is queued. The worker thread later reads it
        /// without locking, which depends on that ordering.
        /// </summary>
        private static Shared.ConfigurationSettings ConfigurationSettings { get; set; } // global

        /// <summary>
        /// Created on the main thread and closed through CloseSplashScreen. It is null once closed,
        /// so a second close does nothing.
        /// </summary>
        private static SplashScreen SplashScreen { get; set; } // UI

        #endregion // members

        #region entry-point

        /// <summary>
        /// WPF windows need a single-threaded apartment on the thread that creates them, and the
        /// splash and error boxes are created on this thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Routes shared-code tracing through this class's TraceEvent. It is set first so that
            // it is in place before any shared utility below runs.
            DiagnosticsUtil.TraceEventHandler = TraceEvent;

            TraceEvent(TraceEventType.Verbose, "Main - Start");
            // Anything thrown before or during application.Run lands in the catch below and is
            // shown in an ExceptionBox. The worker thread reports its own failures through
            // OnMainCompleted instead.
            try
            {
                #region 1/3 - Initialization

                // Check if there is an instance running already
                CurrentProcess = Process.GetCurrentProcess();
                // A second copy of the bootstrapper simply returns here, and only the final trace
                // line runs.
                if (ProcessUtil.IsPreviousInstanceRunning(CurrentProcess))
                    return;

                // Retrieve application configuration settings
                ConfigurationSettings = ConfigurationSettings.Retrieve(AppDomain.CurrentDomain.BaseDirectory);

                // Check whether Illustrator is running
                if (ProcessUtil.IsIllustratorRunning(CurrentProcess.SessionId, ConfigurationSettings.SoftwareLocation, true))
                    return;

                // Create main application
                var application = new Application();
                // With explicit shutdown, closing the splash or an error box does not end the
                // loop. The application ends only when OnMainCompleted calls Shutdown.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                #endregion // 1/3 - Initialization

                #region 2/3 - Delayed initialization

                // The splash is created on the main thread before Run, so it belongs to this
                // thread's dispatcher and paints once the loop starts.
                ShowSplashScreen();

                // Network checks, downloads and process waits run off the UI thread so the splash
                // stays responsive. The worker ends by posting back to the dispatcher.
                ThreadPool.QueueUserWorkItem(PerformMainOnNonUIThread);

                #endregion // 2/3 - Delayed initialization

                #region 3/3 - Run

                // Blocks until OnMainCompleted calls Shutdown.
                application.Run(); // Run the application

                #endregion // 3/3 - Run
            }
            catch (Exception ex)
            {
                // ShowDialog inside the box runs its own message loop, so the error still displays
                // even if Run was never reached.
                ShowExceptionBox(ex);
            }
            finally
            {
                TraceEvent(TraceEventType.Verbose, "Main - End");
            }
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.BeginInvoke from the worker's finally block.
        /// The exception is null when the worker succeeded.
        /// </summary>
        private static void OnMainCompleted(Exception exception)
        {
            // ShowExceptionBox closes the splash again. That is harmless, because
            // CloseSplashScreen does nothing once SplashScreen is null.
            CloseSplashScreen();

            if (exception != null)
                ShowExceptionBox(exception);

            // Ends application.Run in Main. This call is required because ShutdownMode is
            // OnExplicitShutdown.
            Application.Current.Shutdown();
        }

        #endregion // entry-point

        #region update-stage-worker

        /// <summary>
        /// Worker queued by Main. Every early return still passes through the finally block, so
        /// OnMainCompleted is posted once per run.
        /// </summary>
        private static void PerformMainOnNonUIThread(object state)
        {
            // Set instead of thrown when no launcher could be started, so the finally block hands
            // it to the UI thread for display.
            Exception processingException = null;
            try
            {
                // Legacy mode skips the server check and only finds or starts whatever launcher is
                // already staged.
                if (!ConfigurationSettings.IsLegacyMode)
                {
                    #region 1/4 - Check internet connection

                    AdviserConnect.Illustrator.OLSClient.ServicePointUtil.EnsureAllSecurityProtocols();

                    // ForceLocalConnection takes this offline path even when the machine is
                    // online. ConfigurationSettings sets it only outside the PROD environment.
                    if (!NetUtil.IsInternetConnectionAvailable() || ConfigurationSettings.ForceLocalConnection)
                    {
                        // Offline, the bootstrapper falls back to an installed or running
                        // launcher. If neither exists, the user gets an error saying a first
                        // online run is needed.
                        TraceEvent(TraceEventType.Warning, "Internet connection is not available.");

                        // Find a running Launcher with previous execution state and continue
                        if (StartOrFindRunningLauncher(null) == false)
                            processingException = new Exception("Required components are not available. You must be online when running and logging into ZXpress for the first time.",
                                                                new Exception("Internet connection is not available."));
                        return;
                    }

                    #endregion // 1/4 - Check internet connection

                    // Runs only on the online path, just before the first service call.
                    ReflectionUtil.PreloadEmbededReferencedAssemblies();

                    #region 2/4 - Check if there's any update

                    // A failed lookup is not fatal. The catch below falls back to an installed or
                    // running launcher, exactly as in the offline case.
                    LauncherAutoUpdateInfo autoUpdateInfo = null;
                    try
                    {
                        autoUpdateInfo = RetrieveLauncherAutoUpdateInfo();
                    }
                    catch (Exception ex) // 3 - Error - Continue with current state
                    {
                        TraceEvent(TraceEventType.Warning, ex.ToString());

                        if (StartOrFindRunningLauncher(null) == false)
                            processingException = new Exception("Required components are not available. You must be online when running and logging into ZXpress for the first time.", ex);
                        return;
                    }

                    #endregion // 2/4 - Check if there's any update

                    #region 3/4 - Check if there's a Launcher that needs update (unless execution is in progress)

                    #region determine local installation information

                    // autoUpdateInfo is non-null here, so the result reflects the staged file's
                    // existence, length and hash compared with the server values.
                    var localInstallInfo = DetermineLauncherLocalInstallInfo(autoUpdateInfo);

                    #endregion // determine local installation information

                    #region check running instance

                    // Looks for a launcher in this session that was started from exactly the
                    // staged path.
                    var launcherProcess = FindRunningLauncher(localInstallInfo);
                    if (launcherProcess != null)
                    {
                        // The query also carries the update flag to the launcher. An IPC failure
                        // comes back as SYNC_CURRENT.
                        var executionStage = GetLauncherExecutionStageAndNotifyIfNeedsToBeUpdated(localInstallInfo);

                        // When the launcher is up to date, the running launcher is left alone. The
                        // user is pointed to it only when its stage is SYNC_CURRENT.
                        if (localInstallInfo.NeedsToBeUpdated == false) // correct or update if needed and possible
                        {
                            if (executionStage == "SYNC_CURRENT")
                                ProcessUtil.NotifyUserThatAppIsRunning(launcherProcess);
                            return;
                        }

                        // Detected that current installation is old and needs to be updates
                        ShutdownLauncher(launcherProcess);
                        launcherProcess = null;
                    }

                    #endregion // check running instance

                    #endregion // 3/4 - Check if there's a Launcher that needs update (unless execution is in progress)

                    #region 4/4 - Update or Install - If needed

                    // The staged executable is rewritten only after any running copy has been shut
                    // down above. Otherwise the existing file is started unchanged.
                    if (localInstallInfo.NeedsToBeUpdated)
                        UpdateLauncherLocalInstallation(autoUpdateInfo, localInstallInfo);

                    // Reached only with no launcher running: either none was found or it was just
                    // shut down.
                    StartLauncher(localInstallInfo);

                    #endregion // 4/4 - Update or Install - If needed
                }
                else
                {
                    #region Start legacy version of ZXpress

                    if (StartOrFindRunningLauncher(null) == false)
                        processingException = new Exception("Unable to start ZXpress as some required files are missing.",
                                                            new Exception("Required files are missing."));
                    return;

                    #endregion // Start legacy version of ZXpress
                }
            }
            catch (Exception ex)
            {
                processingException = ex;
            }
            finally
            {
                // Continue on UI thread
                Application.Current.Dispatcher.BeginInvoke(new Action(() => OnMainCompleted(processingException)));
            }
        }

        #endregion // update-stage-worker

        #region trace-event

        /// <summary>
        /// Every level goes to Trace.WriteLine. The event type is only written into the text, so
        /// Verbose messages are not filtered out. Output reaches a file only if
        /// ConfigurationSettings added a file listener.
        /// </summary>
        private static void TraceEvent(TraceEventType eventType, string message)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} [ZXpress]-[{1}]: {2}",
                                          DateTime.Now, eventType, message));
        }

        #endregion // trace-event

        #region outstanding UI calls

        /// <summary>
        /// Logs the exception and closes the splash, then shows the modal box, which blocks the
        /// caller until dismissed. It is called only from the UI thread.
        /// </summary>
        private static void ShowExceptionBox(Exception exception)
        {
            TraceEvent(TraceEventType.Error, exception.ToString());
            CloseSplashScreen();
            ExceptionBox.Show(exception);
        }

        /// <summary>
        /// Show is non-modal, so Main goes on to queue the worker and start the message loop.
        /// </summary>
        private static void ShowSplashScreen() // Any thread
        {
            SplashScreen = new SplashScreen();
            SplashScreen.Show();
        }

        /// <summary>
        /// Errors while closing are logged and swallowed, so a close failure cannot replace the
        /// exception being reported.
        /// </summary>
        private static void CloseSplashScreen()
        {
            try
            {
                if (SplashScreen != null) // Any thread
                {
                    SplashScreen.Close();
                    // Clearing the reference turns later calls into no-ops. Both OnMainCompleted
                    // and ShowExceptionBox close the splash.
                    SplashScreen = null;
                }
            }
            catch (Exception ex)
            {
                TraceEvent(TraceEventType.Error, ex.ToString());
            }
        }

        #endregion // outstanding UI calls

        #region inter-process communication

        #region FindRunningLauncher

        /// <summary>
        /// Matches processes by name first. It then keeps only those in this session whose
        /// executable path equals the staged path, ignoring case. localInstallInfo must be
        /// non-null, and any failure in the search is wrapped and rethrown.
        /// </summary>
        private static Process FindRunningLauncher(LauncherLocalInstallInfo localInstallInfo)
        {
            try
            {
                var launcherProcess = Process.GetProcessesByName("fenvitixLauncher").
                                               FirstOrDefault(process =>
                                                              (process.SessionId == CurrentProcess.SessionId) &&
                                                              string.Equals(ProcessUtil.GetProcessFilePath(process),
                                                                            localInstallInfo.FileInfo.FullName,
                                                                            StringComparison.InvariantCultureIgnoreCase));

                if (launcherProcess != null)
                    TraceEvent(TraceEventType.Warning, "Launcher is already running.");

                return launcherProcess;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed finding running Launcher.", ex);
            }
        }

        #endregion // FindRunningLauncher

        #region GetLauncherExecutionStageAndNotifyIfNeedsToBeUpdated

        /// <summary>
        /// Asks the running launcher what stage it is in, over .NET Remoting IPC. The port name and
        /// object URI combine the launcher name, session id, environment code and install key, so
        /// the launcher must publish under the same values.
        /// </summary>
        private static string GetLauncherExecutionStageAndNotifyIfNeedsToBeUpdated(LauncherLocalInstallInfo localInstallInfo)
        {
            RemotingUtil.ServiceObject serviceObject = null;
            try
            {
                // The client channel is removed again in the finally block, whether or not the
                // call succeeds.
                RemotingUtil.RegisterIpcClientChannel();

                var serverExecutableName = "fenvitixLauncher";
                var ipcPortName = string.Format("{0}:{1}", serverExecutableName, CurrentProcess.SessionId);
                var remoteObjectUri = string.Format("ipc://{0}/{1}.{2}.{3}.{4}.rem", ipcPortName,
                                                                                    typeof(RemotingUtil.ServiceObject).FullName,
                                                                                    CurrentProcess.SessionId,
                                                                                    ConfigurationSettings.EnvironmentCode,
                                                                                    ConfigurationSettings.SoftwareInstallKey);
                // Connect only builds a proxy. The launcher is first contacted when ProcessRequest
                // runs.
                serviceObject = RemotingServices.Connect(typeof(RemotingUtil.ServiceObject), remoteObjectUri) as RemotingUtil.ServiceObject;
                TraceEvent(TraceEventType.Verbose, string.Format("Connected to Launcher via: {0}", remoteObjectUri));

                // The value is NeedsToBeUpdated when the staged file is outdated and empty
                // otherwise. This passes the update flag along with the stage query.
                var request = new KeyValuePair<string, string>("GetExecutionStage",
                                                               localInstallInfo.NeedsToBeUpdated ? "NeedsToBeUpdated" : string.Empty);

                // A reply that is not a string becomes null. The caller treats null like any stage
                // other than SYNC_CURRENT.
                var executionStage = serviceObject.ProcessRequest(request) as string;
                TraceEvent(TraceEventType.Verbose, string.Format("Launcher returned execution stage as: {0}", executionStage));

                return executionStage;
            }
            catch (Exception ex)
            {
                TraceEvent(TraceEventType.Error, ex.ToString());
                // Any connection or call failure counts as SYNC_CURRENT. As a result, an
                // up-to-date but unreachable launcher still triggers the running-app notice.
                return "SYNC_CURRENT";
            }
            finally
            {
                try
                {
                    // Failures here are only logged, so they cannot replace the stage being
                    // returned.
                    RemotingUtil.UnregisterChannels();
                }
                catch (Exception ex)
                {
                    TraceEvent(TraceEventType.Error, ex.ToString());
                }
            }
        }

        #endregion // GetLauncherExecutionStageAndNotifyIfNeedsToBeUpdated

        #endregion // inter-process communication

        #region update-stage-procedures

        #region ShutdownLauncher

        /// <summary>
        /// Polls in 1-second steps for up to 10 seconds, roughly ten checks, waiting for the
        /// launcher to exit on its own. If it is still running, it is killed.
        /// </summary>
        private static void ShutdownLauncher(Process launcherProcess)
        {
            try
            {
                var endTime = DateTime.UtcNow.AddSeconds(10);
                var awaitTime = TimeSpan.FromSeconds(1);

                while ((!launcherProcess.HasExited) && (DateTime.UtcNow < endTime))
                {
                    TraceEvent(TraceEventType.Verbose, "Waiting for Launcher to exit.");
                    Thread.Sleep(awaitTime);
                }

                if (!launcherProcess.HasExited)
                {
                    // Kill returns before the process has fully ended, so the extra second gives
                    // it time to release its executable.
                    launcherProcess.Kill();
                    Thread.Sleep(awaitTime);
                    TraceEvent(TraceEventType.Verbose, "Launcher has been terminated.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to terminate Launcher.", ex);
            }
        }

        #endregion // ShutdownLauncher

        #region StartLauncher

        /// <summary>
        /// Passes this bootstrapper's folder to the launcher as one quoted argument. The trailing
        /// backslash is removed first, because a quoted folder ending in a backslash would end in
        /// \", which Windows argument parsing reads as an escaped quote.
        /// </summary>
        private static void StartLauncher(LauncherLocalInstallInfo localInstallInfo)
        {
            try
            {
                var launcherArguments = AppDomain.CurrentDomain.BaseDirectory;
                if (launcherArguments.EndsWith("\\"))
                    launcherArguments = launcherArguments.Substring(0, launcherArguments.Length - 1);
                launcherArguments = string.Format(@"""{0}""", launcherArguments);

                // Starts the launcher without waiting for it. A launch error is wrapped below.
                Process.Start(localInstallInfo.FileInfo.FullName, launcherArguments);
                TraceEvent(TraceEventType.Verbose, string.Format("Launcher started from '{0}' (args: {1}).", localInstallInfo.FileInfo.FullName, launcherArguments));
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to start Launcher.", ex);
            }
        }

        #endregion // StartLauncher

        #region StartOrFindRunningLauncher

        /// <summary>
        /// Returns true when a launcher is already running (after notifying the user) or when the
        /// staged executable exists and was started. It returns false only when neither holds. With
        /// null input the info is built without server data, so NeedsToBeUpdated is false and no
        /// update is attempted.
        /// </summary>
        private static bool StartOrFindRunningLauncher(LauncherLocalInstallInfo localInstallInfo)
        {
            if (localInstallInfo == null)
                localInstallInfo = DetermineLauncherLocalInstallInfo(null);

            var launcherProcess = FindRunningLauncher(localInstallInfo);
            if (launcherProcess != null)
            {
                ProcessUtil.NotifyUserThatAppIsRunning(launcherProcess);
                return true;
            }

            if (localInstallInfo.FileInfo.Exists)
            {
                StartLauncher(localInstallInfo);
                return true;
            }

            return false;
        }

        #endregion // StartOrFindRunningLauncher

        #region retrieval of auto update information

        /// <summary>
        /// Expected size and hash of the launcher executable, as reported by the service. Both are
        /// compared exactly with the local values.
        /// </summary>
        private class LauncherAutoUpdateInfo
        {
            public long FileLength { get; set; }
            public string FileHash { get; set; }
        }

        /// <summary>
        /// Sends a GET_SOFTWARE_AUTO_UPDATE_INFO SOAP request over https and reads sizeInBytes and
        /// hash from the first response/autoUpdater element. A missing element or sizeInBytes
        /// attribute throws, and the error surfaces as the wrapped exception.
        /// </summary>
        private static LauncherAutoUpdateInfo RetrieveLauncherAutoUpdateInfo()
        {
            try
            {
                var request = new AdviserConnect.Illustrator.OLSClient.SoapRequest();
                request.Action = "GET_SOFTWARE_AUTO_UPDATE_INFO";
                request.Data = new XElement("request");
                request.Data.SetAttributeValue("softwareCode", "ILLUSTRATOR");
                request.Data.SetAttributeValue("softwareInstallKey", ConfigurationSettings.SoftwareInstallKey);

                var serviceSoapClient = new AdviserConnect.Illustrator.OLSClient.SoapClient(string.Format("https://{0}/Services/OLS.asmx", ConfigurationSettings.SoftwareServiceUrl));
                var responseXml = serviceSoapClient.SendRequest(request).Data;

                var autoUpdaterNode= responseXml.XPathSelectElement("//response/autoUpdater");
                var autoUpdateInfo = new LauncherAutoUpdateInfo
                                         {
                                             FileLength = (int)autoUpdaterNode.Attribute("sizeInBytes"),
                                             FileHash = (string)autoUpdaterNode.Attribute("hash"),
                                         };
                TraceEvent(TraceEventType.Verbose, string.Format("Retrieved auto-update information as: Size={0}; Hash={1}.",
                                                                 autoUpdateInfo.FileLength, autoUpdateInfo.FileHash));
                return autoUpdateInfo;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to retrieve auto-update information.", ex);
            }
        }

        #endregion // retrieval of auto update information

        #region local installation

        /// <summary>
        /// NeedsToBeUpdated is computed once. FileInfo is refreshed after a new executable is
        /// written.
        /// </summary>
        private class LauncherLocalInstallInfo
        {
            public FileInfo FileInfo { get; set; }
            public bool NeedsToBeUpdated { get; set; }
        }

        /// <summary>
        /// Points at SoftwareLocation\Staging\fenvitixLauncher.exe. Without server info, the result
        /// never asks for an update. With it, the checks run in order (missing file, then length,
        /// then hash), and each runs only if the previous one found no difference.
        /// </summary>
        private static LauncherLocalInstallInfo DetermineLauncherLocalInstallInfo(LauncherAutoUpdateInfo autoUpdateInfo)
        {
            try
            {
                var fileInfo= new FileInfo(Path.Combine(Path.Combine(ConfigurationSettings.SoftwareLocation, "Staging"),
                                                        "fenvitixLauncher.exe"));
                // For a missing file with server info, this is already true, so fileInfo.Length is
                // never read. That property would throw for a file that does not exist.
                var needsToBeUpdated = ((!fileInfo.Exists) && (autoUpdateInfo != null));
                if (autoUpdateInfo != null)
                {
                    if (!needsToBeUpdated)
                        needsToBeUpdated = (fileInfo.Length != autoUpdateInfo.FileLength);
                    if (!needsToBeUpdated)
                        needsToBeUpdated = (FileUtil.ComputeFileHash(fileInfo.FullName) != autoUpdateInfo.FileHash);
                }

                TraceEvent(TraceEventType.Verbose, string.Format("Retrieved local-install-info as: File={0}; NeedsToBeUpdated={1}.",
                                                                 fileInfo.FullName, needsToBeUpdated));
                return new LauncherLocalInstallInfo { FileInfo = fileInfo, NeedsToBeUpdated = needsToBeUpdated };
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to determine local installation information.", ex);
            }
        }

        #endregion // local installation

        #region local installation updates

        /// <summary>
        /// Downloads the package named by the server hash, trying ZIP over http, then ZIP over
        /// https, then DAT over http. The first download that passes the size and hash checks is
        /// used, and only errors from the last attempt propagate. The method then rewrites the
        /// staged executable and regenerates its .config from a resource embedded in the new file.
        /// </summary>
        private static void UpdateLauncherLocalInstallation(LauncherAutoUpdateInfo autoUpdateInfo, LauncherLocalInstallInfo localInstallInfo)
        {
            try
            {
                // The service value has no scheme, so each attempt below adds one. For host H and
                // hash {hash}, the file is H/OLS/Resources/{hash} plus .zip or .dat.
                var resourceUrl = string.Format("{0}/OLS/Resources/{1}", ConfigurationSettings.SoftwareServiceUrl, autoUpdateInfo.FileHash);
                byte[] updatedPackageBytes = null;

                var zipResourceUrl = string.Format("http://{0}.zip", resourceUrl);
                try
                {
                    TraceEvent(TraceEventType.Verbose, string.Format("Downloading (ZIP-HTTP) updated Launcher from: {0}.", zipResourceUrl));
                    // The .zip attempts pass false as UnzipFile's second argument, while the .dat
                    // attempt passes true.
                    var downloadedBytes = FileUtil.UnzipFile(NetUtil.DownloadFile(zipResourceUrl), false);
                    EnsureLauncherPackageMatches(downloadedBytes, autoUpdateInfo);
                    updatedPackageBytes = downloadedBytes;
                }
                catch (Exception ex)
                {
                    // Errors are logged and leave updatedPackageBytes null, which moves on to the
                    // next source.
                    TraceEvent(TraceEventType.Error, ex.ToString());
                }

                if (updatedPackageBytes == null)
                {
                    zipResourceUrl = string.Format("https://{0}.zip", resourceUrl);
                    try
                    {
                        TraceEvent(TraceEventType.Verbose, string.Format("Downloading (ZIP-HTTPS) updated Launcher from: {0}.", zipResourceUrl));
                        var downloadedBytes = FileUtil.UnzipFile(NetUtil.DownloadFile(zipResourceUrl), false);
                        EnsureLauncherPackageMatches(downloadedBytes, autoUpdateInfo);
                        updatedPackageBytes = downloadedBytes;
                    }
                    catch (Exception ex)
                    {
                        TraceEvent(TraceEventType.Error, ex.ToString());
                    }
                }

                // This is the last source, and it has no try of its own. A failure here aborts the
                // update through the outer catch.
                if (updatedPackageBytes == null)
                {
                    zipResourceUrl = string.Format("http://{0}.dat", resourceUrl);
                    TraceEvent(TraceEventType.Verbose, string.Format("Downloading (DAT-HTTP) updated Launcher from: {0}.", zipResourceUrl));
                    updatedPackageBytes = FileUtil.UnzipFile(NetUtil.DownloadFile(zipResourceUrl), true);
                    EnsureLauncherPackageMatches(updatedPackageBytes, autoUpdateInfo);
                }

                // The Staging folder may not exist yet on a first install.
                if (!localInstallInfo.FileInfo.Directory.Exists)
                    localInstallInfo.FileInfo.Directory.Create();
                if (localInstallInfo.FileInfo.Exists)
                    localInstallInfo.FileInfo.Delete();
                using (var fileStream = File.Create(localInstallInfo.FileInfo.FullName))
                    fileStream.Write(updatedPackageBytes, 0, updatedPackageBytes.Length);
                // Refresh updates the cached Exists and Length values, which were read before the
                // file was written.
                localInstallInfo.FileInfo.Refresh();
                TraceEvent(TraceEventType.Verbose, string.Format("Launcher updated from: {0}.", zipResourceUrl));

                // Update configuration file
                var canonicalConfigurationFile = new FileInfo(string.Format("{0}.config", localInstallInfo.FileInfo.FullName));
                if (canonicalConfigurationFile.Exists)
                    canonicalConfigurationFile.Delete();
                // Loads the new executable into this process only to read its embedded config. If
                // the resource name does not match, GetManifestResourceStream returns null and the
                // StreamReader constructor throws.
                var assembly = Assembly.LoadFile(localInstallInfo.FileInfo.FullName);
                var applicationManifestFileName = "FENVITIX.Launcher.App.config";
                using (var stream = assembly.GetManifestResourceStream(applicationManifestFileName))
                using (var streamReader = new StreamReader(stream))
                using (var streamWriter = File.CreateText(canonicalConfigurationFile.FullName))
                    streamWriter.Write(streamReader.ReadToEnd());
                TraceEvent(TraceEventType.Verbose, "Launcher configuration file updated.");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to update local installation.", ex);
            }
        }

        /// <summary>
        /// Rejects a null package or one whose length differs from the server value. It then hashes
        /// the bytes by writing them to a temporary file, because ComputeFileHash takes a path. The
        /// temp file is deleted whether the check passes or throws.
        /// </summary>
        private static void EnsureLauncherPackageMatches(byte[] packageBytes, LauncherAutoUpdateInfo autoUpdateInfo)
        {
            if ((packageBytes == null) || (packageBytes.LongLength != autoUpdateInfo.FileLength))
                throw new Exception("Downloaded Launcher does not have the expected size.");

            var tempFilePath = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(tempFilePath, packageBytes);
                if (FileUtil.ComputeFileHash(tempFilePath) != autoUpdateInfo.FileHash)
                    throw new Exception("Downloaded Launcher does not have the expected hash.");
            }
            finally
            {
                File.Delete(tempFilePath);
            }
        }

        #endregion // local installation updates

        #endregion // update-stage-procedures
    }
}
