/*
 * Holds launcher settings: interface language and minimizing after launch.
 */
namespace CysaFen.Launcher.Models;

public sealed class LauncherConfig
{
    public string Language { get; set; } = "pt";
    public bool MinimizeOnLaunch { get; set; } = true;
}
