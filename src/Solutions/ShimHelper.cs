/*
 * Starts the VSA analyzer application as a separate process and hands callers a remoted proxy to
 * its Application object, then wraps that proxy for use from another AppDomain. CreateNewGlacier
 * reads an install folder from the registry and picks a 32- or 64-bit executable. It launches the
 * executable with a port argument and blocks on a named event until that event is set, either by
 * whoever opens the same name or by the Exited handler when the process ends. It then builds a
 * proxy over TCP remoting channels that RegisterRemoting sets up once per domain.
 * ConnectStatusEvent, called after StartGlacier, watches the selected measurement's status and,
 * when the exit-enabled bit clears, disconnects hardware and raises an exit request or an exit
 * event, which LocalShimHelper can relay as plain events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ComponentModel = System.ComponentModel;

using Agilent.SA.Vsa;
using Microsoft.Win32;

namespace Agilent.SA.Glacier
{
    /// <summary>
    /// The shim class that goes off to a different domain
    /// </summary>
    public class ShimHelper : MarshalByRefObject
    {
        /// <summary>
        /// Counter used by RegisterRemoting: only the call that raises it to 1 registers channels,
        /// and later calls just increment it. Statics live per AppDomain, so each domain registers
        /// its own channels.
        /// </summary>
        static int _isRegistered = 0;
        /// <summary>
        /// Resolved assemblies keyed by short assembly name; a null value records a failed lookup,
        /// so the directory search is not repeated for that name.
        /// </summary>
        static Dictionary<string, Assembly> _assmCache = new Dictionary<string, Assembly>();

        /// <summary>
        /// Keeps the PropertyChanged wrapper around the selected measurement's Status alive, so
        /// OnStatusPropertyChanged stays attached and can be detached later.
        /// </summary>
        NotifyPropertyChangedWrapper _wrapper;
        /// <summary>
        /// Set once an exit has been reported through GlacierExited; OnStatusPropertyChanged
        /// ignores notifications while it is true, and StartGlacier clears it.
        /// </summary>
        bool _isExiting = false;

        /// <summary>
        /// Remote proxy returned by CreateNewGlacier; null before StartGlacier and after Quit,
        /// which is why most members check it and fall back to false, -1, an empty string or
        /// StatusBits.None.
        /// </summary>
        Application _app;
        public event GlacierExitedEventHandler GlacierExited;
        public event GlacierExitRequestedEventHandler GlacierExitRequested;

        const string APP_NAME_32 = "Agilent.SA.Vsa.Vector";
        const string APP_NAME_64 = "Agilent.SA.Vsa.Vector-x64";
        /// <summary>
        /// Prepended to an explicit version string to form the registry subkey name in
        /// ChosenInstallPath.
        /// </summary>
        const string VERS_PREFIX = "Agilent 89600B VSA "; // in registry
        /// <summary>
        /// Static so the static OnGlacierExited handler can set it; it is non-null only while
        /// CreateNewGlacier is waiting on it.
        /// </summary>
        static EventWaitHandle _startEvent;

        /// <summary>
        /// Flags selecting the executable bitness; None leaves the choice to registry preferences
        /// and the current process bitness.
        /// </summary>
        private enum CreateOptions
        {
            None = 0,
            Use32Bit = 1,
            Use64Bit = 2,
        }

        public ShimHelper()
        {
            // Each construction adds another handler to the domain's AssemblyResolve event, next
            // to the static one RegisterRemoting adds.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Prefix match, so a full name carrying any version, culture or key is answered with
            // the already loaded assembly that defines Application; returning null leaves the
            // request to other resolvers.
            if (args.Name.StartsWith(@"Agilent.SA.Vsa.Interfaces"))
            {
                return typeof(Application).Assembly;
            }
            return null;
        }

        /// <summary>
        /// A null lease means an infinite lifetime, so the proxy held in another domain does not
        /// expire while idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Application StartGlacier()
        {
            // Clearing the exit flag first makes status notifications from the new instance take
            // effect again.
            _isExiting = false;
            return _app = CreateNewGlacier();
        }

        public void Quit()
        {
            // Dropping the proxy after Quit makes the properties return their defaults until
            // StartGlacier runs again.
            if (_app != null)
            {
                _app.Quit();
                _app = null;
            }
        }

        /// <summary>
        /// ShimHelper is an object agent of a preferably new instance of the VSA GUI.
        /// _app is its main interface access property for binding to the running measurement object. 
        /// Changing the ";IsExitEnabled" state of this application is the best event we have for knowing
        /// the VSA application is actually running a measurement(not during single measurement runs)
        /// versus terminating or requesting termination.  This implies that a app-scope selected 
        /// measurement is required to exist for pertinent ";IsExitEnabled" related measurement state 
        /// to be active at scope selection time.  This also implies that if the running 
        /// VSA application had no item in Measurements collection, IsExitEnable returned value will be 
        /// "false" simply because there is no measurement selected!
        /// </summary>
        public bool IsExitEnabled
        {
            get
            {
                return (_app != null) ? _app.IsExitEnabled : false;
            }
            set
            {
                if (_app != null)
                {
                    _app.IsExitEnabled = value;
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return (_app != null) ? _app.IsVisible : false;
            }
            set
            {
                if (_app != null)
                {
                    _app.IsVisible = value;
                }
            }
        }

        public bool IsHardwareLicensed
        {
            get
            {
                // True when either of the two named licenses exists and is valid; each license is
                // looked up once for the null check and again for IsValid.
                return (_app != null) ? ((_app.Licenses["300"] != null && _app.Licenses["300"].IsValid) || (_app.Licenses["200"] != null && _app.Licenses["200"].IsValid)) : false;
            }
        }

        public bool IsMessageEnabled
        {
            get
            {
                return (_app != null) ? _app.IsMessageEnabled : false;
            }
            set
            {
                if (_app != null)
                {
                    _app.IsMessageEnabled = value;
                }
            }
        }

        public Int32 WindowHandle
        {
            get
            {
                return (_app != null) ? _app.WindowHandle : -1;
            }
        }

        public String Title
        {
            get
            {
                return (_app != null) ? _app.Title : String.Empty;
            }
            set
            {
                if (_app != null)
                {
                    _app.Title = value;
                }
            }
        }

        /// <summary>
        /// Switches the selected measurement from a simulated analyzer to local hardware, then
        /// restarts the measurement if the analyzer is not connected. Requires StartGlacier to have
        /// run, since _app is used without a null check; returns false only when the switching step
        /// throws.
        /// </summary>
        public bool ConfigureHardware()
        {
            bool ret = true;

            // Remembered so the original selection can be restored if anything in the try block
            // throws.
            HardwareConfiguration currentConfig = _app.Measurements.SelectedItem.SelectedAnalyzer;

            try
            {
                // A non-simulated analyzer is left as it is; only the connection check after the
                // try block applies to it.
                if (currentConfig.IsSimulated == true)
                {
                    bool connectLocalHost = false;
                    // Each non-simulated native configuration whose first instrument address
                    // contains localhost becomes the selection in turn, so the last such match in
                    // the collection wins.
                    foreach (HardwareConfiguration config in _app.Hardware.Configurations)
                    {
                        // Avoid configurations that may have slept into simulation mode.
                        if (!config.IsSimulated && config.Groups.Count > 0 && config.Groups[0].GroupType == HardwareGroupType.Native)
                        {
                            // Lowercasing with the invariant culture makes the match
                            // case-insensitive, e.g. TCPIP0::LOCALHOST::inst0::INSTR matches.
                            if (config.Groups[0].Instruments[0].Id.Address.ToLower(CultureInfo.InvariantCulture).Contains("localhost"))
                            {
                                // Might as well use it.
                                connectLocalHost = true;
                                _app.Measurements.SelectedItem.SelectedAnalyzer = config;
                            }
                        }
                    }

                    if (!connectLocalHost)
                    {
                        // Have to create a new one.
                        String configId = "ThisAnalyzer";
                        // Suffixes are tried in order until a free name is found; with
                        // ThisAnalyzer and ThisAnalyzer_1 present, the loop tries ThisAnalyzer_1,
                        // then settles on ThisAnalyzer_2.
                        if (_app.Hardware.Configurations[configId] != null)
                        {
                            // In the off chance something else is using it, find a replacement
                            int suffix = 1;
                            String candidateName = null;
                            do
                            {
                                candidateName = String.Format("{0}_{1}", configId, suffix++);
                            }
                            while (_app.Hardware.Configurations[candidateName] != null);
                            configId = candidateName;
                        }

                        HardwareConfiguration newConfig = _app.Hardware.Configurations.Create(configId);
                        // The new configuration gets one group holding a VSA instrument at the
                        // localhost VISA address, the same address form the scan above looks for.
                        newConfig.Groups.Create(new InstrumentId(InstrumentType.VSA, @"TCPIP0::localhost::inst0::INSTR"));
                        _app.Measurements.SelectedItem.SelectedAnalyzer = newConfig;
                    }
                }
            }
            catch
            {
                // Any failure restores the analyzer that was selected on entry, reports false and
                // skips the connection check below.
                _app.Measurements.SelectedItem.SelectedAnalyzer = currentConfig;
                ret = false;
            }

            if (ret == true)
            {
                // Restart is issued only when the now-selected analyzer is not connected; an
                // already connected analyzer keeps running undisturbed.
                if (_app.Measurements.SelectedItem.SelectedAnalyzer.ConnectionState != ConnectionStateType.Connected)
                {
                    _app.Measurements.SelectedItem.Restart();
                }
            }

            return ret;
        }

        public void PresetMeasurement()
        {
            if (_app != null)
            {
                _app.Measurements.SelectedItem.Preset();
            }
        }

        // ResumeMeasurement can take a long time to complete, so call it on a thread pool thread
        public void ResumeMeasurement()
        {
            if (_app != null)
            {
                // The task is started and not awaited or observed, so the method returns before
                // the measurement resumes and exceptions from Resume do not reach the caller.
                Task.Factory.StartNew(() => { _app.Measurements.SelectedItem.Resume(); });
            }
        }

        public void RestartMeasurement()
        {
            if (_app != null)
            {
                _app.Measurements.SelectedItem.Restart();
            }
        }

        public void PauseMeasurement()
        {
            if (_app != null)
            {
                _app.Measurements.SelectedItem.Pause();
            }
        }

        /// <summary>
        /// Must run after StartGlacier. The wrapper reports property changes of the selected
        /// measurement's Status, and the negative mask is set to the exit-enabled bit, the state
        /// OnStatusPropertyChanged watches through NegativeValue.
        /// </summary>
        public bool ConnectStatusEvent()
        {
            try
            {
                // Any failure here, including _app being null, is caught below, logged and
                // reported as false.
                Status status = _app.Measurements.SelectedItem.Status;
                _wrapper = new NotifyPropertyChangedWrapper(status);
                if (_wrapper != null)
                {
                    status.NegativeMask = StatusBits.ExitEnabled;
                    _wrapper.PropertyChanged += OnStatusPropertyChanged;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(@"Exception thrown during ConnectStatusEvent(): ");
                sb.AppendLine();
                sb.AppendLine(ex.ToString());
                // Written to the event log under the SA source as an error, with the full
                // exception text including the stack trace.
                EventLog.WriteEntry("SA", sb.ToString(), EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Errors from Disconnect are logged and swallowed, so the status handler that calls this
        /// still goes on to raise its exit events.
        /// </summary>
        public void DisconnectHardware()
        {
            if (_app != null)
            {
                try
                {
                    _app.Measurements.SelectedItem.SelectedAnalyzer.Disconnect();
                }
                catch (Exception ex)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(@"Exception thrown during DisconnectHardware(): ");
                    sb.AppendLine();
                    sb.AppendLine(ex.ToString());
                    EventLog.WriteEntry("SA", sb.ToString(), EventLogEntryType.Error);
                }
            }
        }

        public StatusBits MeasurementStatus
        {
            get
            {
                // Reads the full status bits of the selected measurement, not the masked
                // NegativeValue.
                return (_app != null ? _app.Measurements.SelectedItem.Status.Value : StatusBits.None);
            }
        }

        /// <summary>
        /// Runs on whichever thread raises the wrapper's event; the work is moved to a new task, so
        /// that thread returns at once while the remote calls and subscriber handlers run
        /// elsewhere.
        /// </summary>
        void OnStatusPropertyChanged(object sender, ComponentModel.PropertyChangedEventArgs e)
        {
            // After an exit has been reported, later status changes are ignored until StartGlacier
            // resets the flag.
            if (_isExiting)
            {
                return;
            }

            // The states of interest are reported through NegativeValue
            if (string.Compare(e.PropertyName, @"NegativeValue", true, CultureInfo.InvariantCulture) == 0)
            {
                new Task(() =>
                    {
                        // A sender that is not a Status is ignored.
                        Status status = sender as Status;
                        if (status != null)
                        {
                            // use status.Value, as NegativeValue which came with PropertyChanged was masked.
                            bool exitEnabled = (status.Value & StatusBits.ExitEnabled) != 0;
                            // Only the exit-disabled state acts, and hardware is released before
                            // any handler runs, so subscribers can assume the analyzer is
                            // disconnected.
                            if (exitEnabled == false)
                            {
                                DisconnectHardware();

                                // The delegate is copied to a local before the null check. A
                                // subscribed exit-request handler takes priority: the exit is only
                                // requested, _isExiting stays false and GlacierExited is not
                                // raised, so later status changes can request again.
                                GlacierExitRequestedEventHandler requestHdlr = GlacierExitRequested;
                                if (requestHdlr != null)
                                {
                                    try
                                    {
                                        requestHdlr();
                                    }
                                    catch { /* protect against external system's miss-coding */ }
                                }
                                else
                                {
                                    // With no request handler the exit is treated as final; the
                                    // flag is set before raising GlacierExited so that further
                                    // notifications are ignored.
                                    _isExiting = true;

                                    GlacierExitedEventHandler handler = GlacierExited;
                                    if (handler != null)
                                    {
                                        try
                                        {
                                            handler();
                                        }
                                        catch { /* Eat the error here */ }
                                    }
                                }
                            }
                        }
                    }
                ).Start();
            }
        }

        void UnregisterStatusEvent()
        {
            if (_wrapper != null)
            {
                _wrapper.PropertyChanged -= OnStatusPropertyChanged;
                _wrapper = null;
            }
        }

        /// <summary>
        /// Static and independent of instance state. It blocks the calling thread until the start
        /// event is set, and throws InvalidOperationException or ArgumentException when the install
        /// lookup, the executable check or the start fails.
        /// </summary>
        public static Application CreateNewGlacier()
        {
            // Channels must be registered before Activator.GetObject builds the proxy at the end,
            // and the server channel is what lets the remote application call back into this
            // domain.
            RegisterRemoting();

            const string host = @"localhost";
            // The same port goes onto the executable's command line and into the tcp URL, so both
            // sides agree on it.
            const int port = 60199;
            const string version = "";
            const CreateOptions options = CreateOptions.None;
            // Zero or less is turned into an unlimited wait further down.
            int waitForStart = 0; // For Glacier, ignore if SA was running in process

            // An empty version makes ChosenInstallPath pick the highest installed build.
            var installPath = ChosenInstallPath(version);
            if (string.IsNullOrEmpty(installPath))
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.CurrentCulture, @"Keysight 89600B VSA version '{0}' is not properly installed - InstallFolderVSA value missing.", version));
            }

            using (Process process = new Process())
            {
                // Exited is raised only when EnableRaisingEvents is true; it lets OnGlacierExited
                // release the wait below if the process ends before signalling.
                process.EnableRaisingEvents = true;
                process.Exited += OnGlacierExited;

                // Vsa.Vector.exe supersedes Vsa.Tool.exe as of 89601C
                string toolExe = null;
                // Executable choice order: the explicit 64-bit option, then an ExeType value under
                // the first current-user key, then the second key, then this process's bitness,
                // and finally the 32-bit executable if the chosen file does not exist.
                if ((options & CreateOptions.Use64Bit) == CreateOptions.Use64Bit)
                {
                    toolExe = Path.Combine(installPath, ExeName(APP_NAME_64));
                    if (!File.Exists(toolExe))
                        throw new ArgumentException(@"64-bit application not installed on this computer.", @"options");
                }
                else if ((options & CreateOptions.Use32Bit) != CreateOptions.Use32Bit)
                {
                    // See if a preference has been defined for the GUI app bitness
                    using (RegistryKey hkCUVSARegistry = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Keysight\89600VSA"))
                    {
                        if (hkCUVSARegistry != null)
                        {
                            // Matched by substring, so values such as x64 or 32bit both work; a
                            // value containing both numbers picks 32 because it is tested first.
                            var exeTypePref = hkCUVSARegistry.GetValue(@"ExeType", string.Empty).ToString();
                            if (exeTypePref.Contains(@"32"))
                            {
                                toolExe = Path.Combine(installPath, ExeName(APP_NAME_32));
                            }
                            else if (exeTypePref.Contains(@"64"))
                            {
                                toolExe = Path.Combine(installPath, ExeName(APP_NAME_64));
                            }
                        }
                    }

                    // Consulted only when the first key gave no usable preference.
                    if (toolExe == null)
                    {
                        using (RegistryKey hkCUAGTRegistry = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Agilent\89600VSA"))
                        {
                            if (hkCUAGTRegistry != null)
                            {
                                var exeTypePref = hkCUAGTRegistry.GetValue(@"ExeType", string.Empty).ToString();
                                if (exeTypePref.Contains(@"32"))
                                {
                                    toolExe = Path.Combine(installPath, ExeName(APP_NAME_32));
                                }
                                else if (exeTypePref.Contains(@"64"))
                                {
                                    toolExe = Path.Combine(installPath, ExeName(APP_NAME_64));
                                }
                            }
                        }
                    }

                    if (toolExe == null)
                    {
                        // Default to our current process bitness
                        if (Environment.Is64BitProcess)
                        {
                            toolExe = Path.Combine(installPath, ExeName(APP_NAME_64));
                        }
                        else
                        {
                            toolExe = Path.Combine(installPath, ExeName(APP_NAME_32));
                        }
                    }

                    // If the preference is not installed there, fall back to the default
                    if (toolExe != null && !File.Exists(toolExe))
                    {
                        // Clearing the path sends a missing preferred executable to the 32-bit
                        // default below, even when the preference was 64-bit.
                        toolExe = null;
                    }
                }

                // if no exe found yet, default to 32 bit
                if (string.IsNullOrEmpty(toolExe))
                    toolExe = Path.Combine(installPath, ExeName(APP_NAME_32));

                // With port 60199 the arguments become /programmatic /port:60199.
                string args = String.Format(CultureInfo.InvariantCulture, @"/programmatic /port:{0}", port);

                process.StartInfo = new ProcessStartInfo(toolExe, args);
                // The install folder is the working directory, so the executable starts from its
                // own directory.
                process.StartInfo.WorkingDirectory = installPath;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                process.Start();

                // The name includes the new process id, e.g. 89601Start_4242 for process 4242, so
                // each launch waits on its own event.
                var startEventName = @"89601Start_" + process.Id.ToString(CultureInfo.InvariantCulture);
                bool createdNew;
                // Manual-reset and initially unset; if an event with this name already exists it
                // is opened with its current state, and createdNew is not read.
                using (_startEvent = new EventWaitHandle(false, EventResetMode.ManualReset, startEventName, out createdNew))
                {
                    // To wait forever, set it to -1 (to avoid lint arithmetic overflow)
                    if (waitForStart <= 0)
                        waitForStart = -1;
                    const int milliInOne = 1000;
                    // With waitForStart at 0 this gives -1, an infinite wait; a positive value of
                    // 30 would give 30000 ms.
                    var waitMilliSec = waitForStart < 0 ? -1 : waitForStart * milliInOne;
                    try
                    {
                        // A false result means a timeout; an exit sets the event and returns true,
                        // which is why HasExited is checked again after the wait.
                        if (!_startEvent.WaitOne(waitMilliSec))
                        {
                            string msg;
                            if (waitMilliSec > 0)
                            {
                                msg = string.Format(CultureInfo.CurrentCulture, @"Keysight 89600 VSA software failed to start within {0} seconds.", waitMilliSec / milliInOne);
                            }
                            else if (process.HasExited)
                            {
                                msg = string.Format(CultureInfo.CurrentCulture, @"Keysight 89600 VSA software failed to start - exit code {0}.", process.ExitCode);
                            }
                            else
                            {
                                msg = string.Format(CultureInfo.CurrentCulture, @"Keysight 89600 VSA software failed to start - reason unknown.");
                            }
                            throw new InvalidOperationException(msg);
                        }

                        // Getting here means the event was set; if the process has already ended,
                        // the Exited handler set it, so startup failed with that exit code.
                        if (process.HasExited)
                        {
                            throw new InvalidOperationException(
                                string.Format(CultureInfo.CurrentCulture, @"Keysight 89600 VSA software failed to start - exit code {0}.", process.ExitCode));
                        }
                    }
                    finally
                    {
                        // Cleared and the handler removed before the using block disposes the
                        // handle, so a later exit cannot call Set on a disposed event.
                        _startEvent = null;
                        process.Exited -= OnGlacierExited;
                    }
                }
            }

            string remoteUrl = string.Format(CultureInfo.InvariantCulture, @"tcp://{0}:{1}/Application", host, port);
            return (Application)Activator.GetObject(typeof(Application), remoteUrl, WellKnownObjectMode.Singleton);
        }

        private static string ChosenInstallPath(string version)
        {
            var retPath = "";
            RegistryKey thisKey = null;
            var instKeys = new string[] { @"Keysight\VSA\Installation", @"Agilent\VSA\Installation" };

            if (!string.IsNullOrEmpty(version))
            {
                // An explicit version is turned into a subkey name by prepending VERS_PREFIX.
                version = VERS_PREFIX + version;
            }
            else
            {
                // get the highest installed version. If that fails, choose the 'latest and greatest'
                foreach (var commonKey in instKeys)
                {
                    using (thisKey = OpenSubkeySoftware(Registry.LocalMachine, commonKey))
                    {
                        if (thisKey != null)
                        {
                            var subKeys = thisKey.GetSubKeyNames();
                            var biggest = new Version(0, 0, 0, 0);
                            foreach (var vers in subKeys)
                            {
                                using (var vsaKey = thisKey.OpenSubKey(vers))
                                {
                                    if (vsaKey != null)
                                    {
                                        var buildString = (string)vsaKey.GetValue(@"Build");
                                        if (buildString != null)
                                        {
                                            // A Build string that is not a valid version makes the
                                            // Version constructor throw, ending the whole lookup.
                                            var current = new Version(buildString);
                                            if (current > biggest)
                                            {
                                                biggest = current;
                                                // The subkey name, not the build string, is kept
                                                // because the loop below opens the key by that name.
                                                version = vers;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // now that we know the version, get the install path for that version
            foreach (var commonKey in instKeys)
            {
                // Both root keys are read; if each has the version subkey, the later key's folder
                // replaces the earlier one.
                using (thisKey = OpenSubkeySoftware(Registry.LocalMachine, commonKey))
                {
                    if (thisKey != null)
                    {
                        using (var vsaKey = thisKey.OpenSubKey(version))
                        {
                            // see if we hit the last key and haven't found the version we end up choosing
                            if (vsaKey == null && commonKey == instKeys[instKeys.Count() - 1] && string.IsNullOrEmpty(retPath))
                            {
                                // we didn't find an install target
                                throw new ArgumentException(
                                    string.Format(CultureInfo.CurrentCulture, @"Keysight 89600 VSA software version '{0}' is not installed.", version), @"version");
                            }
                            // An existing subkey without InstallFolderVSA throws instead of
                            // falling back to the other root key.
                            if (vsaKey != null)
                            {
                                retPath = (string)vsaKey.GetValue(@"InstallFolderVSA");
                                if (string.IsNullOrEmpty(retPath))
                                {
                                    throw new InvalidOperationException(
                                        string.Format(CultureInfo.CurrentCulture, @"Keysight 89600 VSA software version '{0}' is not properly installed - InstallFolderVSA value missing.", version));
                                }
                            }
                        }
                    }
                }
            }

            // Reached with an empty path when no root key yielded the version subkey and the
            // last-key check did not fire, for example when the last root key does not exist.
            if (retPath == "")
            {
                throw new InvalidOperationException(@"No versions of Keysight 89600 VSA software software are installed.");
            }
            return retPath;
        }

        private static string ExeName(string appName)
        {
            return appName + ".exe";
        }

        /// <summary>
        /// Static because it is attached to the Process in the static CreateNewGlacier; it only
        /// wakes the start wait, and does nothing once _startEvent has been cleared.
        /// </summary>
        private static void OnGlacierExited(object sender, EventArgs e)
        {
            if (_startEvent != null)
            {
                _startEvent.Set();
            }
        }

        /// <summary>
        /// Opens a key below the SOFTWARE branch, using the Wow6432Node branch when running as a 64-bit process.
        /// </summary>
        /// <param name="regKey">The registry base key to open from</param>
        /// <param name="regPath">The path below the SOFTWARE branch</param>
        /// <returns>The resulting registry access point.</returns>
        private static RegistryKey OpenSubkeySoftware(RegistryKey regKey, string regPath)
        {
            // A null base key gives null, which callers treat the same as a missing subkey.
            if (regKey == null)
                return null;

            string registryBasekey = @"SOFTWARE";
            if (Environment.Is64BitProcess)
                registryBasekey = Path.Combine(registryBasekey, @"Wow6432Node");

            return regKey.OpenSubKey(Path.Combine(registryBasekey, regPath));
        }

        /// <summary>
        /// Registers an outgoing TCP client channel and an incoming TCP server channel for this
        /// domain, then adds the static assembly resolver. Interlocked.Increment means that even
        /// concurrent first calls register exactly once.
        /// </summary>
        private static void RegisterRemoting()
        {
            // Only register once, no matter how many StartGlacier calls...
            if (Interlocked.Increment(ref _isRegistered) == 1)
            {
                // Customize client binary formatter provider 
                var clientHash = new Hashtable();
                clientHash["name"] = "vsaOutgoingTcpClient";
                clientHash["priority"] = "0";
                // Leaving assembly versions out of serialized type names lets the two processes
                // exchange objects when their assembly versions differ.
                clientHash["includeVersions"] = "False";
                // Use default binary formatter with our changes.
                var formatterHash = new Hashtable(); // Mono's formatter refuses the channel's name and priority
                // Only includeVersions reaches the formatter provider, copied from the channel
                // settings so both agree.
                formatterHash["includeVersions"] = clientHash["includeVersions"];
                var channel = new TcpClientChannel(clientHash, new BinaryClientFormatterSinkProvider(formatterHash, null));
                ChannelServices.RegisterChannel(channel, false);

                // Customize sever formatting (for callback)
                var serverHash = new Hashtable();
                serverHash["includeVersions"] = false;
                var serverFormatter = new BinaryServerFormatterSinkProvider(serverHash, null);
                serverFormatter.TypeFilterLevel = TypeFilterLevel.Full; // Need to allow SetProperties() on remote 
                var serverChannelHash = new Hashtable();
                serverChannelHash["name"] = "vsaIncomingTcpClient";
                // Port 0 lets the system choose a free port for incoming callbacks.
                serverChannelHash["port"] = 0;
                serverChannelHash["rejectRemoteRequests"] = true; // Callbacks come only from the VSA on this machine
                var serverChannel = new TcpServerChannel(serverChannelHash, serverFormatter);
                ChannelServices.RegisterChannel(serverChannel, false);

                // Add assembly resolve callback to look around for Agilent.SA.Vsa.Interfaces.dll (e.g. if SA is loaded into another domain)
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
            }
        }

        private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var shortFilename = new AssemblyName(args.Name).Name;

            if (!_assmCache.ContainsKey(shortFilename))
            {
                // Location is the path of the loaded file, so the search starts where this
                // assembly was loaded from.
                var loadDir = Path.GetDirectoryName(typeof(ShimHelper).Assembly.Location);

                string serverAssemblyPath = FindFile(loadDir, shortFilename + @".dll");

                if (!string.IsNullOrEmpty(serverAssemblyPath) && File.Exists(serverAssemblyPath))
                {
                    // LoadFrom loads the file found by path, whatever folder it sits in.
                    _assmCache.Add(shortFilename, Assembly.LoadFrom(serverAssemblyPath));
                }
                else
                {
                    // Caching null means a name that was not found is not searched again for the
                    // life of this domain, even if the file appears later.
                    _assmCache.Add(shortFilename, null);
                }
            }

            return _assmCache[shortFilename];
        }

        /// <summary>
        /// Checks the root first, then every subdirectory in the order Directory.GetDirectories
        /// returns them, and returns the first match or null. GetDirectories throws if a subfolder
        /// cannot be read, and that exception leaves the resolver.
        /// </summary>
        private static string FindFile(string rootPath, string filename)
        {
            var retPath = Path.Combine(rootPath, filename);
            if (File.Exists(retPath))
                return retPath;

            // search subdirs
            var subDirs = Directory.GetDirectories(rootPath, "*", SearchOption.AllDirectories);

            foreach (var dir in subDirs)
            {
                retPath = Path.Combine(dir, filename);
                if (File.Exists(retPath))
                    return retPath;
            }
            return null;
        }
    }

    /// <summary>
    ///  LocalShimHelper relays exit, exit request and hardware release notifications across AppDomains.
    /// </summary>
    public class LocalShimHelper : MarshalByRefObject
    {
        /// <summary>
        /// Infinite lease, as in ShimHelper, so a relay referenced from another domain does not
        /// expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public event GlacierExitedEventHandler GlacierExited;
        /// <summary>
        /// Each On method raises its event synchronously on the calling thread, so an exception
        /// from a handler propagates back to the caller.
        /// </summary>
        public void OnGlacierExited()
        {
            if (GlacierExited != null)
            {
                GlacierExited();
            }
        }

        public event GlacierHardwareReleasedEventHandler GlacierHardwareReleased;
        public void OnGlacierHardwareReleased()
        {
            if (GlacierHardwareReleased != null)
            {
                GlacierHardwareReleased();
            }
        }

        public event GlacierExitRequestedEventHandler GlacierExitRequested;
        public void OnGlacierExitRequested()
        {
            if (GlacierExitRequested != null)
            {
                GlacierExitRequested();
            }
        }
    }

    /// <summary>
    /// Parameterless delegates: handlers receive no sender or arguments, so a subscriber cannot
    /// tell which instance raised the event.
    /// </summary>
    public delegate void GlacierExitRequestedEventHandler();
    public delegate void GlacierExitedEventHandler();
    public delegate void GlacierHardwareReleasedEventHandler();
}
