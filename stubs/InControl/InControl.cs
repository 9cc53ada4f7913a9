// Stand-in for the game's InControl input library, not the library: the devices that are plugged
// in, which the host side attaches; none is attached until it does.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace InControl
{
    public class InputDevice
    {
        public string Name;

        public InputDevice(string name) { Name = name; }
    }

    public static class InputManager
    {
        private static readonly List<InputDevice> devices = new List<InputDevice>();

        public static ReadOnlyCollection<InputDevice> ActiveDevices { get; } = devices.AsReadOnly();

        // The host's side: a device is plugged in.
        public static void AttachDevice(InputDevice inputDevice) => devices.Add(inputDevice);
    }
}
