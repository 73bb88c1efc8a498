/*
 * Image event handlers that write each image's load outcome into its UI Automation item status, so
 * the outcome can be read through automation. OnOpened reports the decoded pixel size and OnFailed
 * marks a failure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace calveLor.Services;

internal static class BrandAssetImageEvents
{
    public static void OnOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not Image image)
        {
            return;
        }

        // An opened source that is not a bitmap with positive dimensions still counts as failed; a
        // 64 by 32 bitmap yields "decoded:64x32".
        string status = image.Source is BitmapSource { PixelWidth: > 0, PixelHeight: > 0 } source
            ? $"decoded:{source.PixelWidth}x{source.PixelHeight}"
            : "failed";
        AutomationProperties.SetItemStatus(image, status);
    }

    public static void OnFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        if (sender is Image image)
        {
            AutomationProperties.SetItemStatus(image, "failed");
        }
    }
}
