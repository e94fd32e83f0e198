// Stand-in of the Keysight 89600 VSA programming interface, written from the shim's calls alone.
// It holds only what ShimHelper calls; the stand-in program serves it over .NET Remoting.
using System;
using System.Diagnostics;
using System.Threading;

namespace Agilent.SA.Vsa
{
    /// <summary>
    /// The VSA application: one selected measurement and the hardware it may use.
    /// </summary>
    public class Application : MarshalByRefObject
    {
        readonly Hardware _hardware = new Hardware();
        readonly Measurements _measurements;

        public Application()
        {
            _measurements = new Measurements(new Measurement(_hardware.Configurations.Create(@"Simulated")));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Measurements Measurements
        {
            get { return _measurements; }
        }

        public Hardware Hardware
        {
            get { return _hardware; }
        }

        /// <summary>
        /// The stand-in holds no licence, so none that is asked for is valid.
        /// </summary>
        public Licenses Licenses
        {
            get { return new Licenses(); }
        }

        public bool IsExitEnabled
        {
            get { return (_measurements.SelectedItem.Status.Value & StatusBits.ExitEnabled) != 0; }
            set { _measurements.SelectedItem.Status.Set(StatusBits.ExitEnabled, value); }
        }

        public bool IsVisible { get; set; }

        public bool IsMessageEnabled { get; set; }

        public string Title { get; set; }

        public int WindowHandle
        {
            get { return Process.GetCurrentProcess().MainWindowHandle.ToInt32(); }
        }

        /// <summary>
        /// Ends the program once the call has returned to the caller. Mono's Environment.Exit keeps
        /// the connections open for a second after the port is free; ending the process closes all at once.
        /// </summary>
        public void Quit()
        {
            ThreadPool.QueueUserWorkItem(state =>
                {
                    Thread.Sleep(100);
                    Process.GetCurrentProcess().Kill();
                });
        }
    }

    /// <summary>
    /// The application's measurements, of which one is selected.
    /// </summary>
    [Serializable]
    public class Measurements
    {
        internal Measurements(Measurement selected)
        {
            SelectedItem = selected;
        }

        public Measurement SelectedItem { get; private set; }
    }

    /// <summary>
    /// The application's hardware.
    /// </summary>
    [Serializable]
    public class Hardware
    {
        readonly HardwareConfigurations _configurations = new HardwareConfigurations();

        public HardwareConfigurations Configurations
        {
            get { return _configurations; }
        }
    }

    /// <summary>
    /// The licences of the stand-in: it holds none.
    /// </summary>
    [Serializable]
    public class Licenses
    {
        public License this[string id]
        {
            get { return new License(); }
        }
    }

    /// <summary>
    /// A licence that the stand-in does not hold.
    /// </summary>
    [Serializable]
    public class License
    {
        public bool IsValid
        {
            get { return false; }
        }
    }
}
