/*
 * Builds a report of the local machine's model, Windows release and Plug and Play devices from WMI
 * queries. Collect first rejects anything other than x64 non-server Windows, then reads
 * signed-driver details into a lookup keyed case-insensitively by device ID. It walks the PnP
 * entities and joins each one to that lookup by its PNPDeviceID. Every query goes through Read,
 * which waits at most 20 seconds and keeps at most 1500 rows.
 */
using System.Management;

namespace MallDrivers;

public static partial class Hardware
{
    /// <summary>
    /// Keeps matching IDs in input order, drops exact duplicates, then takes the first 12; for
    /// example, 15 distinct matches yield 12.
    /// </summary>
    public static string[] SafeHardwareIds(IEnumerable<string> ids) => ids.Where(id => IdPattern().IsMatch(id)).Distinct().Take(12).ToArray();

    /// <summary>
    /// Only whole strings in PCI VEN/DEV, USB VID/PID or HDAUDIO FUNC/VEN/DEV form with optional
    /// suffixes pass; IgnoreCase admits lowercase hex.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}(?:&(?:SUBSYS_[0-9A-F]{8}|REV_[0-9A-F]{2}|CC_[0-9A-F]{4,6}))*|USB\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}(?:&(?:REV_[0-9A-F]{4}|MI_[0-9A-F]{2}))*|HDAUDIO\\FUNC_[0-9A-F]{2}&VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}(?:&(?:SUBSYS_[0-9A-F]{8}|REV_[0-9A-F]{4}))*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex IdPattern();

    /// <summary>
    /// Copies each WMI object into a property-name-to-value dictionary so no WMI objects outlive
    /// the query.
    /// </summary>
    private static List<Dictionary<string, object?>> Read(string query)
    {
        using ManagementObjectSearcher searcher = new(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(query), new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(20), ReturnImmediately = false });
        using ManagementObjectCollection objects = searcher.Get();
        List<Dictionary<string, object?>> rows = [];
        foreach (ManagementObject item in objects)
        {
            using (item) rows.Add(item.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => p.Value));
            // Rows past 1500 are silently dropped.
            if (rows.Count >= 1500) break;
        }

        return rows;
    }

    /// <summary>
    /// A missing key or null value becomes an empty string; other values are trimmed.
    /// </summary>
    private static string Value(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key)?.ToString()?.Trim() ?? "";

    public static HardwareReport Collect()
    {
        if (!Environment.Is64BitOperatingSystem || System.Runtime.InteropServices.RuntimeInformation.OSArchitecture != System.Runtime.InteropServices.Architecture.X64) throw new InvalidOperationException("Sunt suportate numai Windows 10/11 x64, nu ARM sau x86.");
        Dictionary<string, object?> system = Read("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault() ?? throw new InvalidOperationException("Modelul nu poate fi citit.");
        // First throws if the query returns no row.
        Dictionary<string, object?> os = Read("SELECT BuildNumber, Version, ProductType FROM Win32_OperatingSystem").First();
        // ProductType 1 is a workstation; a missing value counts as 0 and is rejected.
        if (Convert.ToInt32(os.GetValueOrDefault("ProductType") ?? 0) != 1) throw new InvalidOperationException("Windows Server nu este suportat.");
        if (!int.TryParse(Value(os, "BuildNumber"), out int build) || build < 10240) throw new InvalidOperationException("Windows nesuportat.");
        // DisplayVersion is preferred, with ReleaseId as the fallback.
        string release = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null)?.ToString() ?? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "")?.ToString() ?? "";
        List<string> warnings = [];
        Dictionary<string, Dictionary<string, object?>> signed = new(StringComparer.OrdinalIgnoreCase);
        // If several drivers share a DeviceID, the last one wins; a failed query becomes a warning
        // with no driver details.
        try { foreach (Dictionary<string, object?> driver in Read("SELECT DeviceID, DriverProviderName, DriverVersion, DriverDate FROM Win32_PnPSignedDriver")) signed[Value(driver, "DeviceID")] = driver; }
        catch (ManagementException) { warnings.Add("Versiunile unor drivere nu au putut fi citite."); }
        List<Device> devices = [];
        foreach (Dictionary<string, object?> device in Read("SELECT PNPDeviceID, HardwareID, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity"))
        {
            string[] ids = SafeHardwareIds(device.GetValueOrDefault("HardwareID") as string[] ?? []);
            int status = Convert.ToInt32(device.GetValueOrDefault("ConfigManagerErrorCode") ?? 0);
            // Devices with no accepted IDs are still kept when they report a nonzero error code.
            if (ids.Length == 0 && status == 0) continue;
            signed.TryGetValue(Value(device, "PNPDeviceID"), out Dictionary<string, object?>? info);
            string kind = Value(device, "PNPClass");
            // An empty class gets a display fallback, while the raw empty class is passed
            // unchanged.
            devices.Add(new(kind.Length > 0 ? kind : "Dispozitiv necunoscut", kind, ids, status, info == null ? null : Value(info, "DriverProviderName"), info == null ? null : Value(info, "DriverVersion"), info == null ? null : Value(info, "DriverDate")));
        }
        // Builds 22000 and above are labelled Windows 11.
        return new("mall-drivers-report", 1, new(Value(system, "Manufacturer"), Value(system, "Model")), new(build >= 22000 ? "11" : "10", release, Value(os, "BuildNumber"), "x64"), devices, warnings);
    }
}
