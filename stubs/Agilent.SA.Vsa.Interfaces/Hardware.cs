// Stand-in of the Keysight 89600 VSA programming interface, written from the shim's calls alone:
// hardware configurations, their instrument groups and instruments. No instrument is reached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SA.Vsa
{
    public enum InstrumentType
    {
        VSA,
    }

    public enum HardwareGroupType
    {
        Native,
    }

    public enum ConnectionStateType
    {
        Disconnected,
        Connected,
    }

    /// <summary>
    /// The hardware configurations known to the application, by name.
    /// </summary>
    public class HardwareConfigurations : MarshalByRefObject, IEnumerable<HardwareConfiguration>
    {
        readonly List<HardwareConfiguration> _configurations = new List<HardwareConfiguration>();

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// The configuration of that name, or null when there is none.
        /// </summary>
        public HardwareConfiguration this[string name]
        {
            get { return _configurations.FirstOrDefault(config => config.Name == name); }
        }

        public HardwareConfiguration Create(string name)
        {
            var config = new HardwareConfiguration(name);
            _configurations.Add(config);
            return config;
        }

        public IEnumerator<HardwareConfiguration> GetEnumerator()
        {
            return _configurations.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A hardware configuration: simulated while it has no instrument group.
    /// </summary>
    public class HardwareConfiguration : MarshalByRefObject
    {
        readonly HardwareGroups _groups = new HardwareGroups();

        internal HardwareConfiguration(string name)
        {
            Name = name;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        internal string Name { get; private set; }

        public bool IsSimulated
        {
            get { return _groups.Count == 0; }
        }

        public HardwareGroups Groups
        {
            get { return _groups; }
        }

        public ConnectionStateType ConnectionState { get; internal set; }

        public void Disconnect()
        {
            ConnectionState = ConnectionStateType.Disconnected;
        }
    }

    /// <summary>
    /// The instrument groups of a configuration.
    /// </summary>
    public class HardwareGroups : MarshalByRefObject
    {
        readonly List<HardwareGroup> _groups = new List<HardwareGroup>();

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public int Count
        {
            get { return _groups.Count; }
        }

        public HardwareGroup this[int index]
        {
            get { return _groups[index]; }
        }

        /// <summary>
        /// Adds a native group with one instrument of that id.
        /// </summary>
        public HardwareGroup Create(InstrumentId id)
        {
            var group = new HardwareGroup(HardwareGroupType.Native, new Instrument(id));
            _groups.Add(group);
            return group;
        }
    }

    [Serializable]
    public class HardwareGroup
    {
        internal HardwareGroup(HardwareGroupType groupType, params Instrument[] instruments)
        {
            GroupType = groupType;
            Instruments = instruments;
        }

        public HardwareGroupType GroupType { get; private set; }

        public IList<Instrument> Instruments { get; private set; }
    }

    [Serializable]
    public class Instrument
    {
        internal Instrument(InstrumentId id)
        {
            Id = id;
        }

        public InstrumentId Id { get; private set; }
    }

    [Serializable]
    public class InstrumentId
    {
        public InstrumentId(InstrumentType instrumentType, string address)
        {
            InstrumentType = instrumentType;
            Address = address;
        }

        public InstrumentType InstrumentType { get; private set; }

        public string Address { get; private set; }
    }
}
