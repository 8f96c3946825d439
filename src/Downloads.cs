using System.Net.Http;
using System.Security.Cryptography;

namespace MallDrivers;

public static class Downloads
{
    static readonly HttpClient Http = new();

    /// <summary>
    /// Fetches one item into folder/Filename. Where the list gives Bytes or Sha256 the file must match
    /// them (hex in any case); a file that does not, or whose fetch fails, is deleted.
    /// </summary>
    public static async Task Fetch(DownloadItem item, string folder)
    {
        string path = Path.Combine(folder, item.Filename);
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead))
            using (FileStream file = File.Create(path)) await (await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync()).CopyToAsync(file);
            using FileStream written = File.OpenRead(path);
            if (item.Bytes != null && written.Length != item.Bytes) throw new InvalidDataException($"Pachetul {item.Name}: dimensiunea nu corespunde listei.");
            using SHA256 sha256 = SHA256.Create();
            if (item.Sha256 != null && !string.Equals(BitConverter.ToString(sha256.ComputeHash(written)).Replace("-", ""), item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Pachetul {item.Name}: SHA-256 nu corespunde listei.");
        }
        catch { File.Delete(path); throw; }
    }
}
