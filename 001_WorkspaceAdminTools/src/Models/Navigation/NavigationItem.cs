/*
 * Plain mutable entry holding a navigation title, icon and page key.
 */
namespace WorkspaceAdminTools.Models.Navigation;

public class NavigationItem
{
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public string PageKey { get; set; } = "";
}
