/*
 * Lists the connected monitors and maps three player-screen slots onto them, storing the choice as
 * displays.json under a root folder. Connected gives each monitor an Id meant to survive Windows
 * renumbering. Default builds a first configuration. Save and Load write and read configurations,
 * and both run Validate on them. Resolve turns an enabled slot back into a connected monitor by
 * that Id. ProfileName and KeyDirectory give each slot its own browser profile name and key
 * folder, and slot 0 uses the unprefixed ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// One connected monitor: Id is the value slots store and match on, and Name is the label shown in
/// the settings window.
/// </summary>
internal sealed class DisplayTarget {
    public string Id { get; set; }
    public string Name { get; set; }
    public string DeviceName { get; set; }
    public Rectangle Bounds { get; set; }
    public bool Primary { get; set; }
}

/// <summary>
/// MonitorName is kept next to the Id so the settings window can still label a slot whose monitor
/// is unplugged.
/// </summary>
internal sealed class DisplaySlot {
    public int Slot { get; set; }
    public bool Enabled { get; set; }
    public string MonitorId { get; set; }
    public string MonitorName { get; set; }
}

/// <summary>
/// The three player screens, slots 0 to 2, as stored in displays.json.
/// </summary>
internal sealed class DisplayConfiguration {
    public List<DisplaySlot> Displays { get; set; }
}

internal static class DisplaySettings {
    /// <summary>
    /// Mirrors the native display device record field by field, so the fixed Unicode buffers of 32
    /// and 128 characters must keep these sizes, and cb must be set to the marshaled size before
    /// each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string device, int index, ref DisplayDevice info, int flags);

    /// <summary>
    /// Builds slots 0, 1 and 2, all disabled with no monitor, then enables slot 0. If deviceName
    /// matches no target, slot 0 stays enabled with no MonitorId, and Validate refuses that until a
    /// display is chosen.
    /// </summary>
    internal static DisplayConfiguration Default(List<DisplayTarget> targets, string deviceName) {
        // Only slot 0 starts enabled, on the display given (the one under the cursor at first start).
        DisplayTarget first = targets.FirstOrDefault(t => t.DeviceName == deviceName);
        var config = new DisplayConfiguration { Displays = Enumerable.Range(0, 3).Select(slot => new DisplaySlot { Slot = slot }).ToList() };
        config.Displays[0].Enabled = true;
        if (first != null) { config.Displays[0].MonitorId = first.Id; config.Displays[0].MonitorName = first.Name; }
        return config;
    }

    /// <summary>
    /// Slot 1 gives Screen2 and slot 2 gives Screen3; any slot outside 0 to 2 throws.
    /// </summary>
    internal static string ProfileName(int slot) {
        if (slot < 0 || slot > 2) throw new ArgumentOutOfRangeException("slot");
        // Slot 0 keeps the default WebView2 profile, so older single-screen installs keep their data.
        return slot == 0 ? null : "Screen" + (slot + 1);
    }

    /// <summary>
    /// Slot 0 uses root itself; with root C:\Data, slot 2 gives C:\Data\Screens\Screen3. Other
    /// slots go through ProfileName, so out-of-range slots throw.
    /// </summary>
    internal static string KeyDirectory(string root, int slot) {
        return slot == 0 ? root : Path.Combine(root, "Screens", ProfileName(slot));
    }

    /// <summary>
    /// Requires exactly three non-null slots whose Slot equals their list position. It then checks
    /// only enabled slots: each needs a MonitorId, and no two may share one ignoring case, so
    /// monitor-b and MONITOR-B collide. Disabled slots may keep empty or repeated ids.
    /// </summary>
    internal static void Validate(DisplayConfiguration config) {
        if (config == null || config.Displays == null || config.Displays.Count != 3 || config.Displays.Where((s, i) => s == null || s.Slot != i).Any())
            throw new InvalidOperationException("The display settings must hold player screens 1 to 3.");
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DisplaySlot slot in config.Displays.Where(s => s.Enabled)) {
            if (string.IsNullOrEmpty(slot.MonitorId)) throw new InvalidOperationException("Choose a display for player screen " + (slot.Slot + 1) + ".");
            if (!used.Add(slot.MonitorId)) throw new InvalidOperationException("Player screen " + (slot.Slot + 1) + " uses a display that another player screen already uses.");
        }
    }

    internal static DisplayTarget Resolve(DisplaySlot slot, List<DisplayTarget> connected) {
        // Matches on Id alone: a slot whose monitor is absent gets no screen rather than another one.
        return slot.Enabled ? connected.FirstOrDefault(t => string.Equals(t.Id, slot.MonitorId, StringComparison.OrdinalIgnoreCase)) : null;
    }

    /// <summary>
    /// Validation runs before any file is touched, so a refused configuration leaves both files as
    /// they were.
    /// </summary>
    internal static void Save(string root, DisplayConfiguration config) {
        Validate(config);
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, "displays.json");
        // The last good file is kept as displays.json.previous, which Load falls back to.
        if (File.Exists(path)) File.Copy(path, path + ".previous", true);
        // The copy runs before this write, so after two saves, A then B, displays.json holds B and
        // displays.json.previous holds A.
        File.WriteAllText(path, PlayerPolicy.Json.Serialize(config));
    }

    /// <summary>
    /// With no displays.json at all, a default is built even if a .previous copy exists. Otherwise
    /// the current file and then the backup are tried in turn. A file that fails to read, parse or
    /// validate is skipped, and Load throws only when both fail.
    /// </summary>
    internal static DisplayConfiguration Load(string root, List<DisplayTarget> connected, string deviceName) {
        string path = Path.Combine(root, "displays.json");
        if (!File.Exists(path)) return Default(connected, deviceName);
        foreach (string file in new[] { path, path + ".previous" }) {
            try {
                var config = PlayerPolicy.Json.Deserialize<DisplayConfiguration>(File.ReadAllText(file));
                Validate(config);
                return config;
            } catch (Exception) { }
        }
        throw new InvalidOperationException("The display settings in " + path + " could not be read.");
    }

    /// <summary>
    /// Lists monitors in Screen.AllScreens order and numbers their Names from 1 in that order. For
    /// each screen's adapter DeviceName, index 0 asks for its first attached monitor. If the call
    /// fails or returns no DeviceID, the DeviceName becomes the Id instead. Example: a 1920 × 1080
    /// primary listed second is named Display 2 · &lt;device string&gt; · 1920 × 1080 · Main.
    /// </summary>
    internal static List<DisplayTarget> Connected() {
        var targets = new List<DisplayTarget>();
        foreach (Screen screen in Screen.AllScreens) {
            // The monitor's device interface name (EDD_GET_DEVICE_INTERFACE_NAME) stays the same when
            // Windows renumbers its displays; the DeviceName does not.
            var info = new DisplayDevice { cb = Marshal.SizeOf(typeof(DisplayDevice)) };
            bool found = EnumDisplayDevicesW(screen.DeviceName, 0, ref info, 1) && !string.IsNullOrEmpty(info.DeviceID);
            targets.Add(new DisplayTarget {
                Id = found ? info.DeviceID : screen.DeviceName,
                Name = "Display " + (targets.Count + 1) + " · " + (found ? info.DeviceString : screen.DeviceName) + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height + (screen.Primary ? " · Main" : ""),
                DeviceName = screen.DeviceName,
                Bounds = screen.Bounds,
                Primary = screen.Primary
            });
        }
        return targets;
    }
}
