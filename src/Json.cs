/*
 * Holds the shared JSON settings and the records that describe a download manifest for one target
 * machine.
 */
namespace MallDrivers;

public static class Json
{
    /// <summary>
    /// Deserializing rejects JSON properties that have no matching member and stops at a nesting
    /// depth of 24.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, WriteIndented = true, MaxDepth = 24, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
}

public record Target(string Manufacturer, string Model, string Os, string Release, string Architecture);
/// <summary>
/// Bytes and Sha256 may be null when they are unknown.
/// </summary>
public record DownloadItem(string Id, string Model, string Os, string Release, string Architecture, string Url, string Filename, string Version, string Name, string Source, string Kind, string Compatibility, long? Bytes, string? Sha256);
public record DownloadManifest(string Schema, int Version, string CreatedUtc, Target Target, List<DownloadItem> Items);
