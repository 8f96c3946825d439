/*
 * Checks a JSON list of driver packages against one target machine and returns it only if every
 * check passes. Manifest rejects files over 256 KB, then Parse deserializes the text and checks
 * the schema, version, item count and target. It then checks each item against that target, and
 * also checks its file name and https addresses. Any failure throws InvalidDataException.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace MallDrivers;

public record Device(string Name, string Class, string[] HardwareIds, int ProblemCode, string DriverProvider, string DriverVersion, string DriverDate);
public record SystemInfo(string Manufacturer, string Model);
public record OsInfo(string Major, string Release, string Build, string Architecture);
public record HardwareReport(string Schema, int Version, SystemInfo System, OsInfo Os, List<Device> Devices, List<string> Warnings);
public static partial class Validation
{
    public static DownloadManifest Manifest(string path) { if (new FileInfo(path).Length > 256 * 1024) throw new InvalidDataException("Lista depaseste 256 KB."); return Parse(File.ReadAllText(path)); }
    public static DownloadManifest Parse(string text)
    {
        // Ids are compared case-insensitively, so two ids differing only in letter case count as
        // duplicates. Urls must match exactly to count as duplicates. The list must hold 1 to 32
        // items.
        var m = System.Text.Json.JsonSerializer.Deserialize<DownloadManifest>(text, Json.Options) ?? throw new InvalidDataException("Lista invalida."); if (m.Schema != "mall-drivers-download" || m.Version != 1 || m.Target == null || m.Items == null || m.Items.Count is < 1 or > 32 || !ValidTarget(m.Target)) throw new InvalidDataException("Format sau tinta nesuportata."); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var urls = new HashSet<string>(StringComparer.Ordinal);
        // The size limit 8L*1024*1024*1024 is 8,589,934,592 bytes. The hash is optional, but if
        // given it must be 64 hex characters, the same rule ids follow. The extension comes from
        // the url path, lowercased, so "/p/Setup.EXE" passes as ".exe".
        foreach (var i in m.Items) { if (i == null || i.Id == null || i.Url == null || i.Source == null || i.Model == null) throw new InvalidDataException("Pachet incomplet."); if (!IdPattern().IsMatch(i.Id) || !ids.Add(i.Id) || !urls.Add(i.Url) || i.Kind != "model_pack" || i.Compatibility != "model_os_exact" || i.Os != m.Target.Os || i.Release != m.Target.Release || i.Architecture != "x64" || Normalize(i.Model) != Normalize(m.Target.Model) || i.Bytes is < 0 or > 8L * 1024 * 1024 * 1024 || i.Sha256 != null && !IdPattern().IsMatch(i.Sha256) || !SafeFilename(i.Filename) || string.IsNullOrWhiteSpace(i.Name) || i.Name.Length > 300) throw new InvalidDataException("Lista contine un pachet invalid sau neconfirmat."); UrlPolicy.Validate(new Uri(i.Url, UriKind.Absolute)); UrlPolicy.Validate(new Uri(i.Source, UriKind.Absolute)); if (!(new[] { ".exe", ".cab", ".zip", ".msi" }).Contains(Path.GetExtension(new Uri(i.Url).AbsolutePath).ToLowerInvariant())) throw new InvalidDataException("Extensie de pachet nepermisa."); }
        return m;
    }
    /// <summary>
    /// A null release is tested as an empty string, so it fails the release pattern.
    /// </summary>
    public static bool ValidTarget(Target target) => !string.IsNullOrWhiteSpace(target.Model) && target.Model.Length <= 160 && !string.IsNullOrWhiteSpace(target.Manufacturer) && target.Manufacturer.Length <= 160 && target.Architecture == "x64" && (target.Os is "10" or "11") && ReleasePattern().IsMatch(target.Release ?? "");
    /// <summary>
    /// Lowercases and turns each run of other characters into one space, so "ThinkPad-X1  Carbon"
    /// becomes "thinkpad x1 carbon".
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
    /// <summary>
    /// Allows 1 to 120 characters. Only the text before the first dot is checked against device
    /// names, so "con.zip" is rejected.
    /// </summary>
    public static bool SafeFilename(string? name) => name is { Length: > 0 and < 121 } && FilenamePattern().IsMatch(name) && !name.Contains("..", StringComparison.Ordinal) && !Regex.IsMatch(name.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase);
    [GeneratedRegex("^[a-fA-F0-9]{64}$")]
    private static partial Regex IdPattern();
    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9._-]*\.(exe|cab|zip|msi)$", RegexOptions.IgnoreCase)]
    private static partial Regex FilenamePattern();
    /// <summary>
    /// Accepts forms such as "21H2" plus the listed four-digit releases.
    /// </summary>
    [GeneratedRegex("^(?:[0-9]{2}H[12]|2004|1909|1903|1809|1803|1709|1703)$")]
    private static partial Regex ReleasePattern();
}
public static class UrlPolicy
{
    /// <summary>
    /// Only https addresses without a user name or password are allowed.
    /// </summary>
    public static void Validate(Uri url) { if (url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length > 0) throw new InvalidDataException("Adresa trebuie sa fie https, fara utilizator sau parola."); }
}
