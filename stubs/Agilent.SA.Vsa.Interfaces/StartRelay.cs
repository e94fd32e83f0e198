// Stand-in's start relay, for the caller's process. The shim waits for the named event 89601Start_<pid>,
// which the VSA program sets; Mono keeps named events inside one process, so the stand-in program also
// writes a file of that name into its folder, and this relay sets the event in the caller's process.
// Under Windows the program's own Set() wakes the shim and the relay is not needed.
using System;
using System.IO;
using System.Threading;

namespace Agilent.SA.Vsa
{
    /// <summary>
    /// Watches an install folder for 89601Start_* files and sets their events once the shim has created them.
    /// </summary>
    public sealed class StartRelay : IDisposable
    {
        readonly string _folder;
        readonly Timer _timer;

        public StartRelay(string folder)
        {
            _folder = folder;
            _timer = new Timer(Relay, null, 0, 50);
        }

        void Relay(object state)
        {
            foreach (string file in Directory.GetFiles(_folder, @"89601Start_*"))
            {
                EventWaitHandle started;
                if (EventWaitHandle.TryOpenExisting(Path.GetFileName(file), out started))
                {
                    using (started)
                    {
                        started.Set();
                    }
                    File.Delete(file);
                }
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
