/*
 * Holds a plugin's name, version, author and description as strings, each defaulting to empty.
 */
namespace GaldaRen.WPF.Models;

public sealed class PluginInfoDto
{
    public string Name        { get; set; } = "";
    public string Version     { get; set; } = "";
    public string Author      { get; set; } = "";
    public string Description { get; set; } = "";
}
