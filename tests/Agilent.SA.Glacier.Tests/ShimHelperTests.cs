using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

using Agilent.SA.Vsa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.SA.Glacier.Tests
{
    /// <summary>
    /// The shim's jobs, driven as the calling application does against the stand-in VSA program.
    /// </summary>
    public sealed class ShimHelperTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in textual order, so the registry is cleared and the program
        /// installed before the ShimHelper is built.
        /// </summary>
        readonly StandIn _standIn = new StandIn();
        readonly ShimHelper _shim = new ShimHelper();

        public void Dispose()
        {
            // Quit comes first so that StandIn's wait for a free port can succeed before its
            // folder is deleted and the registry restored.
            _shim.Quit();
            _standIn.Dispose();
        }

        Measurement Measurement(Application app)
        {
            return app.Measurements.SelectedItem;
        }

        [Fact]
        public void StartGlacierConnectsToTheInstalledProgram()
        {
            Application app = _shim.StartGlacier();

            Assert.Equal(StandIn.Program, app.Title);
            Assert.True(_shim.IsExitEnabled);
        }

        [Theory]
        [InlineData(@"32", StandIn.Program)]
        [InlineData(@"64", StandIn.Program64)]
        public void StartGlacierTakesTheExeTypePreference(string exeType, string program)
        {
            // Both exe names now exist in the install folder, so only the ExeType preference
            // decides which one starts: "32" gives Program and "64" gives Program64, and Title
            // shows which one ran.
            File.Copy(Path.Combine(_standIn.Folder, StandIn.Program), Path.Combine(_standIn.Folder, StandIn.Program64));
            using (var preference = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Keysight\89600VSA"))
            {
                preference.SetValue(@"ExeType", exeType);
            }

            Assert.Equal(program, _shim.StartGlacier().Title);
        }

        [Fact]
        public void StartGlacierFailsWhenNothingIsInstalled()
        {
            using (var installation = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StandIn.Software + @"\Keysight\VSA", true))
            {
                // Removes the whole tree that /install wrote; the matching RegistryBackup puts the
                // saved tree back in Dispose.
                installation.DeleteSubKeyTree(@"Installation");
            }

            var ex = Assert.Throws<InvalidOperationException>(() => _shim.StartGlacier());
            Assert.Contains(@"No versions", ex.Message);
        }

        [Fact]
        public void StartGlacierFailsWhenTheInstallFolderIsMissing()
        {
            using (var install = StandIn.OpenInstallKey())
            {
                // OpenInstallKey expects exactly one version subkey under Installation and throws
                // otherwise.
                install.DeleteValue(@"InstallFolderVSA");
            }

            var ex = Assert.Throws<InvalidOperationException>(() => _shim.StartGlacier());
            Assert.Contains(@"InstallFolderVSA value missing", ex.Message);
        }

        [Fact]
        public void StartGlacierReportsAProgramThatExitsBeforeItStarts()
        {
            var portTaken = new TcpListener(IPAddress.Loopback, 60199);
            portTaken.Start();
            try
            {
                var ex = Assert.Throws<InvalidOperationException>(() => _shim.StartGlacier());
                Assert.Contains(@"failed to start - exit code 2", ex.Message);
            }
            finally
            {
                // The port must be released, or Dispose's wait for a free port would use up its
                // ten seconds and fail.
                portTaken.Stop();
            }
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            _shim.StartGlacier();

            _shim.Quit();

            // The program kills itself about 100 ms after Quit returns, so the test polls the port
            // instead of checking at once; afterwards Title is empty again.
            Assert.True(StandIn.WaitForPortFree());
            Assert.Equal(String.Empty, _shim.Title);
        }

        [Fact]
        public void PropertiesAnswerFalseBeforeAStart()
        {
            // With no program running, each property gives its default and ConnectStatusEvent
            // reports false.
            Assert.False(_shim.IsVisible);
            Assert.False(_shim.IsMessageEnabled);
            Assert.False(_shim.IsExitEnabled);
            Assert.False(_shim.IsHardwareLicensed);
            Assert.Equal(-1, _shim.WindowHandle);
            Assert.Equal(String.Empty, _shim.Title);
            Assert.Equal(StatusBits.None, _shim.MeasurementStatus);
            Assert.False(_shim.ConnectStatusEvent());
        }

        [Fact]
        public void PropertiesGoToTheProgram()
        {
            Application app = _shim.StartGlacier();

            // The setters are checked from both sides: on the remote Application and through the
            // shim's getters.
            _shim.Title = @"SA";
            _shim.IsVisible = true;
            _shim.IsMessageEnabled = true;

            Assert.Equal(@"SA", app.Title);
            Assert.True(app.IsVisible && app.IsMessageEnabled);
            Assert.True(_shim.IsVisible && _shim.IsMessageEnabled);
            Assert.Equal(app.WindowHandle, _shim.WindowHandle);
        }

        [Fact]
        public void HardwareIsNotLicensedByTheStandIn()
        {
            _shim.StartGlacier();

            Assert.False(_shim.IsHardwareLicensed);
        }

        [Fact]
        public void ConfigureHardwareCreatesAndConnectsThisAnalyzer()
        {
            Application app = _shim.StartGlacier();

            Assert.True(_shim.ConfigureHardware());

            HardwareConfiguration analyzer = Measurement(app).SelectedAnalyzer;
            Assert.False(analyzer.IsSimulated);
            // The new ThisAnalyzer holds one native group, so IsSimulated is false;
            // ConfigureHardware also connects it.
            Assert.Equal(@"TCPIP0::localhost::inst0::INSTR", analyzer.Groups[0].Instruments[0].Id.Address);
            Assert.Equal(ConnectionStateType.Connected, app.Hardware.Configurations[@"ThisAnalyzer"].ConnectionState);
        }

        [Fact]
        public void ConfigureHardwareFindsAFreeName()
        {
            Application app = _shim.StartGlacier();
            // A simulated ThisAnalyzer already exists, so the shim leaves it alone and creates and
            // connects ThisAnalyzer_1.
            app.Hardware.Configurations.Create(@"ThisAnalyzer");

            Assert.True(_shim.ConfigureHardware());

            Assert.True(app.Hardware.Configurations[@"ThisAnalyzer"].IsSimulated);
            Assert.Equal(ConnectionStateType.Connected, app.Hardware.Configurations[@"ThisAnalyzer_1"].ConnectionState);
        }

        [Fact]
        public void ConfigureHardwareSelectsANativeConfigurationAtLocalhost()
        {
            Application app = _shim.StartGlacier();
            // The address uses upper-case LOCALHOST and hislip0, and the test expects the shim to
            // select and connect this configuration rather than create ThisAnalyzer.
            app.Hardware.Configurations.Create(@"Bench").Groups.Create(new InstrumentId(InstrumentType.VSA, @"TCPIP0::LOCALHOST::hislip0::INSTR"));

            Assert.True(_shim.ConfigureHardware());

            Assert.Null(app.Hardware.Configurations[@"ThisAnalyzer"]);
            Assert.Equal(ConnectionStateType.Connected, app.Hardware.Configurations[@"Bench"].ConnectionState);
        }

        [Fact]
        public void ConfigureHardwarePutsTheOldAnalyzerBackOnAnError()
        {
            Application app = _shim.StartGlacier();
            app.Hardware.Configurations.Create(@"Bench").Groups.Create(new InstrumentId(InstrumentType.VSA, @"TCPIP0::localhost::inst0::INSTR"));
            // A second configuration whose instrument has a null address makes ConfigureHardware
            // return false; the measurement keeps its simulated analyzer and Bench stays
            // unconnected.
            app.Hardware.Configurations.Create(@"Broken").Groups.Create(new InstrumentId(InstrumentType.VSA, null));

            Assert.False(_shim.ConfigureHardware());

            Assert.True(Measurement(app).SelectedAnalyzer.IsSimulated);
            Assert.NotEqual(ConnectionStateType.Connected, app.Hardware.Configurations[@"Bench"].ConnectionState);
        }

        [Fact]
        public void MeasurementControlReachesTheMeasurement()
        {
            Application app = _shim.StartGlacier();
            app.Hardware.Configurations.Create(@"Bench").Groups.Create(new InstrumentId(InstrumentType.VSA, @"TCPIP0::localhost::inst0::INSTR"));

            _shim.PauseMeasurement();
            // Pause adds Paused (1) to ExitEnabled (2) from Preset, so the status reads 3.
            Assert.Equal(StatusBits.Paused | StatusBits.ExitEnabled, _shim.MeasurementStatus);

            _shim.ResumeMeasurement();
            // Waits up to ten seconds for the status to drop back to ExitEnabled alone (2).
            Assert.True(SpinWait.SpinUntil(() => _shim.MeasurementStatus == StatusBits.ExitEnabled, 10000));

            _shim.PauseMeasurement();
            // Bench has an instrument group, so Restart marks it Connected before clearing Paused.
            Measurement(app).SelectedAnalyzer = app.Hardware.Configurations[@"Bench"];
            _shim.RestartMeasurement();
            Assert.Equal(StatusBits.ExitEnabled, _shim.MeasurementStatus);
            Assert.Equal(ConnectionStateType.Connected, Measurement(app).SelectedAnalyzer.ConnectionState);

            _shim.PauseMeasurement();
            // Preset puts back the simulated start analyzer and resets the status to ExitEnabled
            // alone.
            _shim.PresetMeasurement();
            Assert.Equal(StatusBits.ExitEnabled, _shim.MeasurementStatus);
            Assert.True(Measurement(app).SelectedAnalyzer.IsSimulated);
        }

        [Fact]
        public void ExitRequestDisconnectsTheHardwareAndIsRaised()
        {
            Application app = _shim.StartGlacier();
            _shim.ConfigureHardware();
            var requested = new ManualResetEvent(false);
            _shim.GlacierExitRequested += () => requested.Set();

            Assert.True(_shim.ConnectStatusEvent());
            // Clearing IsExitEnabled makes the ExitEnabled bit fall from 1 to 0. The shim then
            // disconnects the analyzer and raises GlacierExitRequested.
            _shim.IsExitEnabled = false;

            Assert.True(requested.WaitOne(10000));
            Assert.Equal(ConnectionStateType.Disconnected, Measurement(app).SelectedAnalyzer.ConnectionState);
        }

        [Fact]
        public void TheCallbackChannelTakesOnlyThisMachine()
        {
            _shim.StartGlacier();
            // The shim's callback server channel is looked up by name, and its port is read from
            // its URI.
            var channel = (TcpServerChannel)ChannelServices.GetChannel(@"vsaIncomingTcpClient");
            int port = new Uri(channel.GetChannelUri()).Port;
            // Takes the first non-loopback IPv4 address of this machine; First throws if there is
            // none.
            IPAddress remote = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(item => item.GetIPProperties().UnicastAddresses).Select(item => item.Address)
                .First(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));

            using (var local = new TcpClient())
            {
                local.Connect(IPAddress.Loopback, port);
            }
            // A loopback connection succeeds but one to the machine's own external address is
            // refused, which shows the channel listens on loopback only.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(remote, port));
        }

        [Fact]
        public void ExitWithoutARequestListenerRaisesGlacierExited()
        {
            _shim.StartGlacier();
            var exited = new ManualResetEvent(false);
            // No GlacierExitRequested handler is attached here, so the same fall of ExitEnabled
            // ends in GlacierExited instead.
            _shim.GlacierExited += () => exited.Set();

            Assert.True(_shim.ConnectStatusEvent());
            _shim.IsExitEnabled = false;

            Assert.True(exited.WaitOne(10000));
        }

        [Fact]
        public void DisconnectHardwareDisconnectsTheAnalyzer()
        {
            Application app = _shim.StartGlacier();
            _shim.ConfigureHardware();

            _shim.DisconnectHardware();

            Assert.Equal(ConnectionStateType.Disconnected, Measurement(app).SelectedAnalyzer.ConnectionState);
        }

        [Fact]
        public void DisconnectHardwareLogsAFailure()
        {
            Application app = _shim.StartGlacier();
            // With no selected analyzer, disconnecting fails inside the shim; the test passes as
            // long as DisconnectHardware does not throw.
            Measurement(app).SelectedAnalyzer = null;

            _shim.DisconnectHardware();
        }

        [Fact]
        public void LocalShimHelperRelaysTheShimsEventsAcrossAppDomains()
        {
            // Passing the test domain's setup information lets the new domain load the test's
            // assemblies.
            AppDomain shimDomain = AppDomain.CreateDomain(@"Shim", null, AppDomain.CurrentDomain.SetupInformation);
            var shim = (ShimHelper)shimDomain.CreateInstanceAndUnwrap(typeof(ShimHelper).Assembly.FullName, typeof(ShimHelper).FullName);
            var local = new LocalShimHelper();
            shim.GlacierExited += local.OnGlacierExited;
            shim.GlacierExitRequested += local.OnGlacierExitRequested;
            var requested = new ManualResetEvent(false);
            local.GlacierExitRequested += () => requested.Set();
            shimDomain.SetData(@"Shim", shim);
            try
            {
                // The start runs inside the shim's domain, which reads the shim back from the
                // domain data set above.
                shimDomain.DoCallBack(StartGlacier);
                Assert.True(shim.ConnectStatusEvent());
                shim.IsExitEnabled = false;

                Assert.True(requested.WaitOne(10000));
            }
            finally
            {
                // This shim is not the fixture's, so Dispose would not quit it; finally ends the
                // program even when an assertion fails.
                shim.Quit();
            }
        }

        /// <summary>
        /// DoCallBack takes a CrossAppDomainDelegate, and a static method needs no test-class
        /// instance to reach the other domain.
        /// </summary>
        static void StartGlacier()
        {
            ((ShimHelper)AppDomain.CurrentDomain.GetData(@"Shim")).StartGlacier();
        }
    }
}
