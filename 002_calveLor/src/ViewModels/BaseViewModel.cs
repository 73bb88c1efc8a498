using CommunityToolkit.Mvvm.ComponentModel;
namespace calveLor.ViewModels;
/// <summary>
/// Provides common functionality for all view models in the application.
/// </summary>
public class BaseViewModel : ObservableObject
{
    /// <summary>
    /// SetProperty raises change notification only when the value actually changes.
    /// </summary>
    public string Title { get => title; set => SetProperty(ref title, value); }
    private string title = string.Empty;
}
