using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Services.Navigation;

public partial class NavigationService : ObservableObject
{
    [ObservableProperty] private ViewModelBase _currentPage;
    [ObservableProperty] private string _currentPageTitle;
    [ObservableProperty] private string _status;

    public NavigationService(ViewModelBase initialPage, string initialPageTitle, string initialStatus)
    {
        _currentPage = initialPage;
        _currentPageTitle = initialPageTitle;
        _status = initialStatus;
    }

    public void Navigate(ViewModelBase page, string pageTitle, string status)
    {
        // Only the page being left has its operations invalidated; navigating again to the same
        // page keeps them running.
        if (!ReferenceEquals(CurrentPage, page))
        {
            CurrentPage?.InvalidatePageOperations();
        }

        // Clear the current page first so that navigating to the same page again
        // raises a change notification and the view is rebuilt.
        if (ReferenceEquals(CurrentPage, page))
        {
            CurrentPage = null!;
        }

        CurrentPage = page;
        CurrentPageTitle = pageTitle;
        Status = status;
    }
}
