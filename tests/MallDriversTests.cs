/*
 * xUnit tests for list validation, downloading, hardware scanning and hardware-id filtering. Item
 * is one valid list entry, List wraps entries in an otherwise valid list, and Write saves text to
 * a new temporary file whose path the code under test reads. Scan tests point the process-wide
 * WMI_REPOSITORY variable at an edited copy of the stub repository, so each scan reads the file
 * set just before it.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using MallDrivers;

public class MallDriversTests
{
    /// <summary>
    /// Bytes is 5 to match the five bytes the download test serves; sha256 is null, so only the
    /// size is checked unless a test sets a hash.
    /// </summary>
    const string Id = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08", Item = $$"""{"id":"{{Id}}","model":"book-14 g3","os":"11","release":"23H2","architecture":"x64","url":"https://d.example/p/v.exe","filename":"v.exe","version":"1","name":"Video","source":"https://d.example/","kind":"model_pack","compatibility":"model_os_exact","bytes":5,"sha256":null}""";

    static string List(string items = Item) => $$"""{"schema":"mall-drivers-download","version":1,"createdUtc":"2026-12-01","target":{"manufacturer":"Contoso","model":"Book 14 G3","os":"11","release":"23H2","architecture":"x64"},"items":[{{items}}]}""";

    static string Write(string text) { string path = Path.GetTempFileName(); File.WriteAllText(path, text); return path; }

    [Fact]
    public void OpensAListForThisModel() => Assert.Equal("v.exe", Validation.Manifest(Write(List())).Items.Single().Filename);

    [Fact]
    public void RefusesAListThatBreaksARule()
    {
        // Each variant changes one thing in an accepted list: schema name, an extra size property,
        // 33 items, a different model, plain http, user info in the URL, a question mark in the
        // URL, a second item whose id differs only in case, the filename nul.tar.exe, a
        // three-character hash, and 256 KiB of trailing spaces.
        foreach (string text in new[] { List().Replace("-download", "-report"), List().Replace("\"bytes\"", "\"size\":1,\"bytes\""), List(string.Join(",", Enumerable.Repeat(Item, 33))), List().Replace("book-14", "book-15"),
            List().Replace("https://d.example/p", "http://d.example/p"), List().Replace("https://d.example/p", "https://user@d.example/p"), List().Replace("p/v.exe", "p/v?.exe"),
            List(Item + "," + Item.Replace(Id, Id.ToUpperInvariant()).Replace("p/v.exe", "p/w.exe")), List().Replace("\"v.exe\"", "\"nul.tar.exe\""), List().Replace("\"sha256\":null", "\"sha256\":\"abc\""), List() + new string(' ', 256 * 1024) })
            Assert.True(Record.Exception(() => Validation.Manifest(Write(text))) is InvalidDataException or JsonException, text.Trim());
    }

    [Fact]
    public async Task DownloadsAFileOnlyWhenItsHashMatches()
    {
        // Binding port 0 lets the system pick a free port, which is then released so HttpListener
        // can use it.
        System.Net.Sockets.TcpListener probe = new(IPAddress.Loopback, 0); probe.Start(); string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        using HttpListener server = new(); server.Prefixes.Add(url); server.Start();
        // Serve answers exactly one request with the five bytes of hello, so each fetch needs its
        // own Serve call.
        async Task Serve() { HttpListenerContext context = await server.GetContextAsync(); context.Response.OutputStream.Write([.. "hello"u8], 0, 5); context.Response.Close(); }
        // The hash is given in upper case; Fetch compares hex without regard to case.
        DownloadItem item = JsonSerializer.Deserialize<DownloadItem>(Item, Json.Options)! with { Url = url + "v.exe", Sha256 = "2CF24DBA5FB0A30E26E83B2AC5B9E29E1B161E5C1FA7425E73043362938B9824" };
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // Server and fetch run together, since each waits on the other.
        await Task.WhenAll(Serve(), Downloads.Fetch(item, folder));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "v.exe")));
        // With the replaced hash the fetch throws after overwriting the earlier good copy, and
        // Fetch deletes that file.
        await Task.WhenAll(Serve(), Assert.ThrowsAsync<InvalidDataException>(() => Downloads.Fetch(item with { Sha256 = new string('0', 64) }, folder)));
        Assert.False(File.Exists(Path.Combine(folder, "v.exe")));
    }

    /// <summary>
    /// Scans stubs/wmi.json, changed as given. Collect refuses every machine that is not x64, so there each scan expects that refusal.
    /// </summary>
    static HardwareReport? Scan(string from = "{", string to = "{", string? refusal = null)
    {
        // The default arguments replace "{" with itself, giving the repository unchanged.
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", Write(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.json")).Replace(from, to)));
        bool x64 = RuntimeInformation.OSArchitecture == Architecture.X64;
        // Off x64 the architecture refusal is expected whatever the edit; null tells the caller to
        // skip its checks.
        if (!x64 || refusal != null) { Assert.Equal(x64 ? refusal : "Sunt suportate numai Windows 10/11 x64, nu ARM sau x86.", Assert.Throws<InvalidOperationException>(Hardware.Collect).Message); return null; }
        return Hardware.Collect();
    }

    [Fact]
    public void ScansThisPc()
    {
        if (Scan() is not HardwareReport report) return;
        Assert.Equal(("Contoso", "Book 14 G3", "11", 4), (report.System.Manufacturer, report.System.Model, report.Os.Major, report.Devices.Count));
        Assert.Equal(("Display", "Intel", "31.0.101.5333", "PCI\\VEN_8086&DEV_A7A0"), (report.Devices[0].Name, report.Devices[0].DriverProvider, report.Devices[0].DriverVersion, report.Devices[0].HardwareIds[1]));
        Assert.Equal(("Dispozitiv necunoscut", 28), (report.Devices[3].Name, report.Devices[3].ProblemCode));
        string json = JsonSerializer.Serialize(report, Json.Options);
        Assert.Contains("\"schema\": \"mall-drivers-report\"", json); Assert.Contains("\"hardwareIds\"", json);
    }

    [Fact]
    public void ScansWindows10WithoutDriverDetails()
    {
        // Renaming the signed-driver class makes the stub throw for that query, so driver details
        // are missing and one warning is added; build 19045 is expected to read as Windows 10.
        if (Scan("Win32_PnPSignedDriver", "Win32_Other") is not HardwareReport report || Scan("22631", "19045") is not HardwareReport windows10) return;
        Assert.Equal((null, "Versiunile unor drivere nu au putut fi citite.", "10"), (report.Devices[0].DriverProvider, report.Warnings.Single(), windows10.Os.Major));
    }

    [Fact]
    public void RefusesServersOldWindowsAndUnreadableModels()
    {
        Scan("\"ProductType\": 1", "\"ProductType\": 3", "Windows Server nu este suportat.");
        Scan("\"22631\"", "\"9600\"", "Windows nesuportat.");
        // Removing the object holding Manufacturer and Model leaves the model unreadable.
        Scan("{ \"Manufacturer\": \"Contoso\", \"Model\": \"Book 14 G3\" }", "", "Modelul nu poate fi citit.");
    }

    [Fact]
    public void KeepsTwelveDistinctHardwareIdsOfKnownForms()
    {
        // Duplicates, the ACPI id and the bare vendor id are dropped; the kept ids keep their case
        // and order.
        Assert.Equal(["pci\\ven_8086&dev_a7a0", "USB\\VID_046D&PID_C52B&MI_00"], Hardware.SafeHardwareIds(["pci\\ven_8086&dev_a7a0", "ACPI\\PNP0C0A", "USB\\VID_046D&PID_C52B&MI_00", "USB\\VID_046D&PID_C52B&MI_00", "PCI\\VEN_8086"]));
        // Twenty distinct ids of a kept form are cut to twelve.
        Assert.Equal(12, Hardware.SafeHardwareIds(Enumerable.Range(0, 20).Select(n => $"PCI\\VEN_8086&DEV_{n:X4}")).Length);
    }
}
