// Stand-in of the Keysight 89600 VSA program, written from the shim's calls alone: it measures nothing
// and shows no window. "/install" registers its folder as an installer would; "/programmatic /port:N"
// serves one Application over .NET Remoting at tcp://localhost:N/Application until Quit().
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;

using Microsoft.Win32;

namespace Agilent.SA.Vsa.Vector
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Contains(@"/install"))
            {
                Install();
                return 0;
            }

            string portArg = args.FirstOrDefault(arg => arg.StartsWith(@"/port:", StringComparison.OrdinalIgnoreCase));
            var channelHash = new Hashtable();
            channelHash["port"] = portArg == null ? 0 : Int32.Parse(portArg.Substring(6), CultureInfo.InvariantCulture);
            channelHash["bindTo"] = @"127.0.0.1";
            // The shim subscribes to events, so the server takes delegates and object references.
            var serverFormatter = new BinaryServerFormatterSinkProvider();
            serverFormatter.TypeFilterLevel = TypeFilterLevel.Full;
            try
            {
                ChannelServices.RegisterChannel(new TcpChannel(channelHash, new BinaryClientFormatterSinkProvider(), serverFormatter), false);
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine(String.Format(CultureInfo.InvariantCulture, @"Cannot serve on port {0}: {1}", channelHash["port"], ex.Message));
                return 2;
            }

            var app = new Application();
            app.Title = Path.GetFileName(typeof(Program).Assembly.Location);
            RemotingServices.Marshal(app, @"Application");

            // Under Windows the event wakes the shim; Mono keeps named events inside one process,
            // so the file tells the start relay in the caller's process to set it there.
            string startName = @"89601Start_" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            using (var started = new EventWaitHandle(false, EventResetMode.ManualReset, startName))
            {
                started.Set();
                File.WriteAllText(startName, String.Empty);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// Registers this program's folder where the shim looks for the newest install.
        /// </summary>
        static void Install()
        {
            string version = typeof(Program).Assembly.GetName().Version.ToString();
            string software = Environment.Is64BitProcess ? @"SOFTWARE\Wow6432Node" : @"SOFTWARE";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(software + @"\Keysight\VSA\Installation\Agilent 89600B VSA " + version))
            {
                key.SetValue(@"Build", version);
                key.SetValue(@"InstallFolderVSA", AppDomain.CurrentDomain.BaseDirectory);
            }
        }
    }
}
