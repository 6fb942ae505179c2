/*
 * Stand-in for the USB bus: a HidSharp device list that holds the simulated receivers. Install
 * puts it in place of HidSharp's DeviceList.Local, so the program finds the receiver as it would
 * a real one.
 */
using System.Collections.Generic;
using System.Reflection;
using HidSharp;

namespace EVVETIA.Stubs
{
    public class SimulatedDeviceList : DeviceList
    {
        readonly List<SimulatedReceiver> devices = new List<SimulatedReceiver>();

        /// <summary>
        /// Makes a new list DeviceList.Local. HidSharp gives Local no setter, so its backing field
        /// is set.
        /// </summary>
        public static SimulatedDeviceList Install()
        {
            SimulatedDeviceList list = new SimulatedDeviceList();
            typeof(DeviceList).GetField("<Local>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, list);
            return list;
        }

        /// <summary>
        /// Plugs the receiver in, in place of the one plugged in before, which is unplugged.
        /// </summary>
        public void Plug(SimulatedReceiver receiver)
        {
            lock (devices)
            {
                Unplug();
                devices.Add(receiver);
            }
        }

        public void Unplug()
        {
            lock (devices)
            {
                foreach (SimulatedReceiver old in devices)
                {
                    old.Unplug();
                }
                devices.Clear();
            }
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (devices)
            {
                return devices.ToArray();
            }
        }

        public override bool AreDriversBeingInstalled
        {
            get { return false; }
        }
    }
}
