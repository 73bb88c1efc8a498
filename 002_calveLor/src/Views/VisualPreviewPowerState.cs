/*
 * Names four preview power states; the zero default is Offline.
 */
namespace calveLor.Views;

public enum VisualPreviewPowerState
{
    Offline,
    Online,
    Starting,
    Unknown
}
