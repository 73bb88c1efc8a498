using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace calveLor.Services;

/// <summary>
/// None is value 0, so an unset launch mode means no update is launched.
/// </summary>
enum ClientUpdateLaunchMode
{
    None,
    BrowserDownload,
    LightUpdater
}

enum DevicePowerRequestKind
{
    Enter,
    Resume,
    Start,
    Stop,
    Restart
}

/// <summary>
/// Completed is value 0, so a default outcome reads as completed.
/// </summary>
public enum ViewerPowerOutcome
{
    Completed,
    Rejected,
    Pending,
    Superseded,
    /// <summary>
    /// A stop left pending that no status poll took over, so nothing will confirm it.
    /// </summary>
    Failed
}
