/*
 * Plain settable title, icon and page key for one navigation item.
 */
namespace WorkspaceAdminTools.Models.Navigation;

public class NavigationItem
{
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public string PageKey { get; set; } = "";
}
