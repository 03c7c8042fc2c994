/*
 * Declares the window-close choice and the package fields GameLauncher needs to download, verify,
 * install and start a game's launcher.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalnetia.Network.LegendPlatform
{
    public enum ClosePreference
    {
        Ask,
        Exit,
        MinimizeToTray
    }

    public interface ILauncherPackage
    {
        Guid Id { get; }
        string Title { get; }
        string LauncherUrl { get; }
        string LauncherSha256 { get; }
        string LauncherInstallArguments { get; }
        string LauncherExecutable { get; }
        string LauncherStartArguments { get; }
    }
}
