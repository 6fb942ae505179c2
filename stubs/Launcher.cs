/*
 * Stand-in launcher: plugs one simulated receiver into HidSharp's device list and then runs the
 * real program's entry point, which opens the window and starts USBServer and the drivers.
 * Options: --v1.10 (default v1.8), --streaming (default unpaired), --bad-checksum (the first
 * frame goes out with a wrong checksum).
 */
using System;
using System.Reflection;

namespace EVVETIA.Stubs
{
    static class Launcher
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool streaming = Array.IndexOf(args, "--streaming") >= 0;
            SimulatedReceiver receiver = Array.IndexOf(args, "--v1.10") >= 0
                ? SimulatedReceiver.V1_10(streaming)
                : SimulatedReceiver.V1_8(streaming);
            receiver.SendBadChecksum = Array.IndexOf(args, "--bad-checksum") >= 0;
            SimulatedDeviceList.Install().Plug(receiver);

            Assembly.Load("EVVETIA").EntryPoint.Invoke(null, null);
        }
    }
}
