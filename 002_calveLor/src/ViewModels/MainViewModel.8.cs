namespace calveLor.ViewModels;

public sealed partial class MainViewModel : BaseViewModel
{
}
