/*
 * Holds an update's version, URL and changelog, each defaulting to empty.
 */
namespace BRAVINO.Services;

public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Changelog { get; set; } = string.Empty;
}
