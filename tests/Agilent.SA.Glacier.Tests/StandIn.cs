// Test helpers: the stand-in VSA program installed in a temporary folder for one test, with the
// registry keys that the shim reads cleared for the test and put back as they were afterwards.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Agilent.SA.Vsa;
using Microsoft.Win32;

namespace Agilent.SA.Glacier.Tests
{
    /// <summary>
    /// The stand-in VSA program, installed with /install in a temporary folder, and its start relay.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public const string Program = @"Agilent.SA.Vsa.Vector.exe";
        public const string Program64 = @"Agilent.SA.Vsa.Vector-x64.exe";
        public static readonly string Software = Environment.Is64BitProcess ? @"SOFTWARE\Wow6432Node" : @"SOFTWARE";

        readonly List<RegistryBackup> _backups = new List<RegistryBackup>();
        readonly StartRelay _relay;

        public StandIn()
        {
            // Both makers' keys are saved and cleared, so the only install the shim can find is
            // this one.
            foreach (string maker in new[] { @"Keysight", @"Agilent" })
            {
                _backups.Add(new RegistryBackup(Registry.LocalMachine, Software + @"\" + maker + @"\VSA\Installation"));
                _backups.Add(new RegistryBackup(Registry.CurrentUser, @"SOFTWARE\" + maker + @"\89600VSA"));
            }
            // A random folder keeps installs from different tests apart.
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            foreach (string file in new[] { Program, @"Agilent.SA.Vsa.Interfaces.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
            }
            // Waiting for /install to finish makes sure the install key exists before any test
            // reads it.
            using (Process install = Process.Start(Path.Combine(Folder, Program), @"/install"))
            {
                install.WaitForExit();
            }
            _relay = new StartRelay(Folder);
        }

        public string Folder { get; private set; }

        /// <summary>
        /// The install key that /install wrote.
        /// </summary>
        public static RegistryKey OpenInstallKey()
        {
            using (RegistryKey installation = Registry.LocalMachine.OpenSubKey(Software + @"\Keysight\VSA\Installation", true))
            {
                // Single throws unless exactly one version is installed. The cleared backups and
                // the one /install make exactly one.
                return installation.OpenSubKey(installation.GetSubKeyNames().Single(), true);
            }
        }

        /// <summary>
        /// True once no VSA program serves the shim's port, within ten seconds.
        /// </summary>
        public static bool WaitForPortFree()
        {
            // 100 tries of 100 ms each come to about ten seconds.
            for (int tries = 0; tries < 100; tries++)
            {
                var listener = new TcpListener(IPAddress.Loopback, 60199);
                try
                {
                    listener.Start();
                    listener.Stop();
                    return true;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return false;
        }

        public void Dispose()
        {
            // The relay stops first. The wait for the port lets the program end before its folder
            // is deleted. The backups are then restored in the reverse order they were taken.
            _relay.Dispose();
            WaitForPortFree();
            Directory.Delete(Folder, true);
            _backups.Reverse();
            _backups.ForEach(backup => backup.Dispose());
        }
    }

    /// <summary>
    /// Saves a registry key's tree and removes it; puts it back on Dispose.
    /// </summary>
    sealed class RegistryBackup : IDisposable
    {
        readonly RegistryKey _root;
        readonly string _path;
        readonly List<Tuple<string, string, object, RegistryValueKind>> _entries = new List<Tuple<string, string, object, RegistryValueKind>>();

        public RegistryBackup(RegistryKey root, string path)
        {
            _root = root;
            // Start from the highest missing key, so that the keys a test creates below it go too.
            while (path.Contains(@"\") && !Exists(path.Substring(0, path.LastIndexOf('\\'))))
            {
                path = path.Substring(0, path.LastIndexOf('\\'));
            }
            _path = path;
            Save(path);
            // The false argument means a key that does not exist is no error. In that case nothing
            // is saved, and Dispose only deletes.
            _root.DeleteSubKeyTree(path, false);
        }

        bool Exists(string path)
        {
            using (RegistryKey key = _root.OpenSubKey(path))
            {
                return key != null;
            }
        }

        void Save(string path)
        {
            using (RegistryKey key = _root.OpenSubKey(path))
            {
                if (key == null)
                {
                    return;
                }
                // A null value name records the key itself, so keys with no values come back too.
                _entries.Add(Tuple.Create(path, (string)null, (object)null, RegistryValueKind.Unknown));
                foreach (string name in key.GetValueNames())
                {
                    _entries.Add(Tuple.Create(path, name, key.GetValue(name), key.GetValueKind(name)));
                }
                foreach (string subKey in key.GetSubKeyNames())
                {
                    Save(path + @"\" + subKey);
                }
            }
        }

        public void Dispose()
        {
            // Whatever the test left is removed, then each saved key is recreated parent first,
            // with its values of the same kind.
            _root.DeleteSubKeyTree(_path, false);
            foreach (var entry in _entries)
            {
                using (RegistryKey key = _root.CreateSubKey(entry.Item1))
                {
                    if (entry.Item2 != null)
                    {
                        key.SetValue(entry.Item2, entry.Item3, entry.Item4);
                    }
                }
            }
        }
    }
}
