// Stand-in of the Keysight 89600 VSA programming interface, written from the shim's calls alone:
// the measurement, its status bits and the wrapper that relays the status's events.
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Agilent.SA.Vsa
{
    [Flags]
    public enum StatusBits
    {
        None = 0,
        Paused = 1,
        ExitEnabled = 2,
    }

    /// <summary>
    /// A measurement: runs on its selected analyzer, paused or not.
    /// </summary>
    public class Measurement : MarshalByRefObject
    {
        readonly Status _status = new Status();
        readonly HardwareConfiguration _startAnalyzer;

        internal Measurement(HardwareConfiguration analyzer)
        {
            _startAnalyzer = analyzer;
            Preset();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public HardwareConfiguration SelectedAnalyzer { get; set; }

        public Status Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Returns the measurement to its start state.
        /// </summary>
        public void Preset()
        {
            SelectedAnalyzer = _startAnalyzer;
            _status.Value = StatusBits.ExitEnabled;
        }

        /// <summary>
        /// Connects the selected analyzer when it has an instrument, and runs.
        /// </summary>
        public void Restart()
        {
            if (!SelectedAnalyzer.IsSimulated)
            {
                SelectedAnalyzer.ConnectionState = ConnectionStateType.Connected;
            }
            Resume();
        }

        public void Resume()
        {
            _status.Set(StatusBits.Paused, false);
        }

        public void Pause()
        {
            _status.Set(StatusBits.Paused, true);
        }
    }

    /// <summary>
    /// Status bits; a bit of NegativeMask that falls from 1 to 0 is added to NegativeValue and reported.
    /// </summary>
    public class Status : MarshalByRefObject, INotifyPropertyChanged
    {
        StatusBits _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public StatusBits NegativeMask { get; set; }

        public StatusBits NegativeValue { get; private set; }

        public StatusBits Value
        {
            get
            {
                return _value;
            }
            internal set
            {
                StatusBits fallen = _value & ~value & NegativeMask;
                _value = value;
                if (fallen != StatusBits.None)
                {
                    NegativeValue |= fallen;
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                    {
                        handler(this, new StatusChangedEventArgs(@"NegativeValue"));
                    }
                }
            }
        }

        internal void Set(StatusBits bits, bool on)
        {
            Value = on ? _value | bits : _value & ~bits;
        }
    }

    /// <summary>
    /// Re-raises a status's PropertyChanged in the process that created it, with the status as sender.
    /// </summary>
    public class NotifyPropertyChangedWrapper : MarshalByRefObject, INotifyPropertyChanged
    {
        readonly Status _status;

        public event PropertyChangedEventHandler PropertyChanged;

        public NotifyPropertyChangedWrapper(Status status)
        {
            _status = status;
            _status.PropertyChanged += OnStatusChanged;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Called by the status across processes: remoting calls only public methods.
        /// </summary>
        public void OnStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(_status, e);
            }
        }
    }

    /// <summary>
    /// PropertyChangedEventArgs that survive the trip to another process.
    /// </summary>
    [Serializable]
    class StatusChangedEventArgs : PropertyChangedEventArgs, ISerializable
    {
        public StatusChangedEventArgs(string propertyName)
            : base(propertyName)
        {
        }

        StatusChangedEventArgs(SerializationInfo info, StreamingContext context)
            : base(info.GetString(@"PropertyName"))
        {
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(@"PropertyName", PropertyName);
        }
    }
}
