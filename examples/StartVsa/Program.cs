// The calling application's part: the shim in a second AppDomain, its events relayed by a LocalShimHelper.
// Run it from the folder where the stand-in VSA program was installed with /install.
using System;
using System.Globalization;
using System.Threading;

using Agilent.SA.Glacier;
using Agilent.SA.Vsa;

namespace StartVsa
{
    static class Program
    {
        static void Main()
        {
            // The shim lives in a second AppDomain, so the handlers it raises must cross that
            // boundary. Here they go through local, and this domain's own code subscribes only to
            // local's event.
            AppDomain shimDomain = AppDomain.CreateDomain(@"Shim");
            var shim = (ShimHelper)shimDomain.CreateInstanceAndUnwrap(typeof(ShimHelper).Assembly.FullName, typeof(ShimHelper).FullName);
            var local = new LocalShimHelper();
            shim.GlacierExited += local.OnGlacierExited;
            shim.GlacierExitRequested += local.OnGlacierExitRequested;
            var exitRequested = new ManualResetEvent(false);
            local.GlacierExitRequested += () => exitRequested.Set();

            // Mono can't hand the remote Application back across AppDomains: StartGlacier runs in the shim's own.
            shimDomain.SetData(@"Shim", shim);
            // The relay runs only while StartGlacier waits for the program's start event. It stops
            // polling once the start has returned.
            using (new StartRelay(AppDomain.CurrentDomain.BaseDirectory))
            {
                // DoCallBack takes only a static method with no arguments, so the shim reaches it
                // through SetData.
                shimDomain.DoCallBack(StartGlacier);
            }
            // The status event must be connected before IsExitEnabled changes, or the exit request
            // is not seen.
            shim.ConnectStatusEvent();
            shim.ConfigureHardware();
            Console.WriteLine(String.Format(CultureInfo.InvariantCulture, @"Title: {0}", shim.Title));
            Console.WriteLine(String.Format(CultureInfo.InvariantCulture, @"IsHardwareLicensed: {0}", shim.IsHardwareLicensed));
            Console.WriteLine(String.Format(CultureInfo.InvariantCulture, @"MeasurementStatus: {0}", shim.MeasurementStatus));

            shim.IsExitEnabled = false;
            Console.WriteLine(exitRequested.WaitOne(10000) ? @"Exit requested" : @"No exit request");
            shim.Quit();
        }

        static void StartGlacier()
        {
            ((ShimHelper)AppDomain.CurrentDomain.GetData(@"Shim")).StartGlacier();
        }
    }
}
