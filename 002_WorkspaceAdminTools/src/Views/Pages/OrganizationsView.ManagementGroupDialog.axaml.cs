/*
 * Builds and shows a modal dialog for adding or editing a Management Group, filling each input
 * from the view model's Ou* properties. The inputs are stored in fields of the partial class
 * rather than locals, so separately wired handlers such as AddClicked, MoveClicked, ParentChanged
 * and SaveClicked work on the same controls and collections. The member list is held in the
 * members collection and shown as check-box rows in a multi-select list. The method awaits the
 * dialog, so it returns only after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.ViewModels.Pages;
using System.Collections.ObjectModel;
using WatCloudOu = WorkspaceAdminTools.Services.Cloud.CloudOrganizationalUnitGovernance;
namespace WorkspaceAdminTools.Views.Pages;
public partial class OrganizationsView : UserControl
{
    private async Task OpenOuDialogAsync(OrganizationsViewModel vm, bool editing)
    {
        // The dialog needs an owning Window; if this control is not hosted in one, nothing is
        // shown.
        var owner = TopLevel.GetTopLevel(this) as Window; if (owner is null) return;
        // Awaited first, so account suggestions are requested before the EmailSuggestions calls
        // below build the head and member lists.
        await vm.EnsureAccountGovernanceSuggestionsAsync();
        // Editing starts from the selected unit's member emails, while adding starts with no
        // members.
        IEnumerable<string> initial = editing ? vm.SelectedOrganizationalUnit?.MemberEmails : Enumerable.Empty<string>();
        // Blank entries are dropped, duplicates are removed ignoring case, and the result is
        // sorted ignoring case; for example "b@x", "A@x", "a@x", " " becomes "A@x", "b@x", because
        // Distinct keeps the first spelling it meets.
        members = new ObservableCollection<string>(initial.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase));
        name = new TextBox { Text=vm.OuDisplayName, HorizontalAlignment=HorizontalAlignment.Stretch };
        headSuggestions = EmailSuggestions(vm.OuOwnerEmail);
        head = new ComboBox { IsEditable=true, ItemsSource=headSuggestions, Text=vm.OuOwnerEmail, PlaceholderText="Type a user…", HorizontalAlignment=HorizontalAlignment.Stretch };
        admins = new TextBox { Text=vm.OuAdministratorEmails, PlaceholderText="Comma-separated administrator emails", HorizontalAlignment=HorizontalAlignment.Stretch };
        linkedGroups = new TextBox { Text=vm.OuGoogleGroupEmails, AcceptsReturn=true, MinHeight=76, PlaceholderText="all@example.com\ncontent-dev@example.com", HorizontalAlignment=HorizontalAlignment.Stretch };
        directOnlyGroups = new TextBox { Text=vm.OuDirectOnlyGoogleGroupEmails, AcceptsReturn=true, MinHeight=76, PlaceholderText="managers@example.com\nemployees@example.com", HorizontalAlignment=HorizontalAlignment.Stretch };
        syncToCore = new CheckBox { Content="Yes — sync this Management Group to Core", IsChecked=vm.OuSyncToCore, FontWeight=FontWeight.SemiBold };
        memberSuggestions = EmailSuggestions("");
        memberSearch = new ComboBox { IsEditable=true, ItemsSource=memberSuggestions, PlaceholderText="Search or type a member…", HorizontalAlignment=HorizontalAlignment.Stretch };
        // Both editable combo boxes get the same type-ahead setup before their property-change
        // handlers are attached.
        Controls.TypeAheadComboBoxBehavior.Configure(head); Controls.TypeAheadComboBoxBehavior.Configure(memberSearch);
        head.PropertyChanged += HeadPropertyChanged; memberSearch.PropertyChanged += MemberSearchPropertyChanged;

        // An empty id is used when adding or when nothing is selected.
        var currentOu = vm.SelectedOrganizationalUnit?.ManagementGroupId ?? "";
        parentMap = vm.BuildManagementGroupParentMap(currentOu);
        // If no entry matches, the default pair's Key is null and the top-level label is used
        // instead.
        var currentParent = parentMap.FirstOrDefault(IsCurrentParentChoice).Key
            ?? "No parent — top level";
        // The choices shown are the map's keys, so the selection is a label that ParentChanged
        // must look up in parentMap.
        parent = new ComboBox { ItemsSource=parentMap.Keys.ToArray(), SelectedItem=currentParent, HorizontalAlignment=HorizontalAlignment.Stretch };
        parent.SelectionChanged += ParentChanged;

        memberRows = new ObservableCollection<CheckBox>();
        // Multiple selection lets the remove and move actions work on several members at once.
        memberList = new ListBox { ItemsSource=memberRows, SelectionMode=SelectionMode.Multiple, MinHeight=220, MaxHeight=320, HorizontalAlignment=HorizontalAlignment.Stretch };
        moveToolbar = null!;
        // The N0 format adds group separators for the current culture, so 1234 members shows as
        // "1,234 members".
        memberCount = new TextBlock { Text=$"{members.Count:N0} members", Foreground=Brushes.DimGray };
        // Each change in the selected rows re-evaluates the move controls.
        memberList.SelectionChanged += (_,_)=> UpdateOuDialogMoveState();
        RebuildMemberRows();
        var add = new Button { Content="Add member", MinWidth=110 };
        var remove = new Button { Content="Remove selected", MinWidth=130 };
        // The move target and move button are visible only when editing an existing group.
        moveTarget = new ComboBox { PlaceholderText="Move selected to…", HorizontalAlignment=HorizontalAlignment.Stretch, IsVisible=editing };
        var moveSelected = new Button { Content="Move selected", MinWidth=120, IsVisible=editing };
        // Both lookups ignore case, matching the case-insensitive handling of member emails above.
        pendingMoves = new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);
        moveTargetsByLabel = new Dictionary<string,WatCloudOu>(StringComparer.OrdinalIgnoreCase);
        RefreshOuDialogPendingMoves();
        add.Click += AddClicked; remove.Click += RemoveClicked; moveSelected.Click += MoveClicked;
        var actionsGrid = new Grid { ColumnDefinitions=new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing=8 };
        actionsGrid.Children.Add(memberSearch); Grid.SetColumn(add,1); actionsGrid.Children.Add(add);
        Grid.SetColumn(remove,2); actionsGrid.Children.Add(remove);
        // The move toolbar starts hidden and is only built after the member rows and pending moves
        // are set up.
        moveToolbar = new Grid { ColumnDefinitions=new ColumnDefinitions("*,Auto"), ColumnSpacing=8, IsVisible=false };
        moveToolbar.Children.Add(moveTarget); Grid.SetColumn(moveSelected,1); moveToolbar.Children.Add(moveSelected);
        // Runs after the toolbar exists, so the move targets can be filled for the current
        // selection.
        RefreshMoveTargetsForSelectedUser();
        memberLoadingText = new TextBlock { Text="Refreshing member suggestions…", FontSize=12, Foreground=Brushes.DimGray, IsVisible=false };
        var memberHeaderGrid = new Grid { ColumnDefinitions=new ColumnDefinitions("*,Auto") };
        var memberTitle = FieldLabel("Members"); memberHeaderGrid.Children.Add(memberTitle); Grid.SetColumn(memberCount,1); memberHeaderGrid.Children.Add(memberCount);
        // The panel stacks, top to bottom, the header with the count, the search and action row,
        // the move toolbar, the loading notice, the member list and a help note.
        var memberPanel = new StackPanel { Spacing=8, Children={ memberHeaderGrid, actionsGrid, moveToolbar, memberLoadingText, memberList,
            new TextBlock { Text="Direct members are the users assigned to this Management Group. Child Management Groups can sit under this one without forcing users out of either group.", Foreground=Brushes.DimGray, FontSize=12, TextWrapping=TextWrapping.Wrap } } };

        // Five rows: name and head side by side, then administrators, parent, Core sync and Google
        // Groups, with every row after the parent spanning both columns.
        var grid = new Grid { ColumnDefinitions=new ColumnDefinitions("*,*"), RowDefinitions=new RowDefinitions("Auto,Auto,Auto,Auto,Auto"), ColumnSpacing=16, RowSpacing=12 };
        AddFormField(grid,0,0,"Management Group name",name); AddFormField(grid,0,1,"Group head",head);
        var adminPanel = new StackPanel { Spacing=5, Children={FieldLabel("Group administrators"), admins} };
        Grid.SetRow(adminPanel,1); Grid.SetColumnSpan(adminPanel,2); grid.Children.Add(adminPanel);
        AddFormField(grid,2,0,"Parent Management Group",parent);
        var coreSyncPanel = new StackPanel { Spacing=5, Children={ FieldLabel("Sync to Core"), syncToCore,
            new TextBlock { Text="No is the default. Core receives only Management Groups explicitly set to Yes; no reason is required.", Foreground=Brushes.DimGray, FontSize=12, TextWrapping=TextWrapping.Wrap } } };
        Grid.SetRow(coreSyncPanel,3); Grid.SetColumnSpan(coreSyncPanel,2); grid.Children.Add(coreSyncPanel);
        var groupsPanel = new StackPanel { Spacing=5, Children={ FieldLabel("Inherited Google Groups"), linkedGroups,
            new TextBlock { Text="WAT should add direct members of this MG to these Google Groups. Child MGs inherit these group targets too, so their users should also be added. Use this for groups like all-staff or Content Dev.", Foreground=Brushes.DimGray, FontSize=12, TextWrapping=TextWrapping.Wrap },
            FieldLabel("Direct-only Google Groups"), directOnlyGroups,
            new TextBlock { Text="WAT should add only the direct members of this MG to these Google Groups. Child MGs do not inherit them. Use this for groups like Managers or Employees when lower-level teams should not automatically be members.", Foreground=Brushes.DimGray, FontSize=12, TextWrapping=TextWrapping.Wrap } } };
        Grid.SetRow(groupsPanel,4); Grid.SetColumnSpan(groupsPanel,2); grid.Children.Add(groupsPanel);

        save = new Button { Content="Save", Classes={"primary"}, MinWidth=100 };
        var cancel = new Button { Content="Cancel", MinWidth=90 };
        // Removal is offered only when editing.
        var delete = new Button { Content="Remove", IsVisible=editing, MinWidth=90 };
        win = new Window { Title=editing?"Edit Management Group":"Add Management Group", Width=780, Height=690, MinWidth=700, MinHeight=600, CanResize=true, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        // Cancel only closes the window, so nothing gathered in the dialog is applied.
        save.Click += SaveClicked; cancel.Click += (_,_)=>win.Close(); delete.Click += DeleteClicked;
        win.Content = new ScrollViewer { HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content=new StackPanel { Margin=new Avalonia.Thickness(28), Spacing=16, Children={
            new TextBlock { Text=editing?"Edit Management Group":"Add Management Group", FontSize=24, FontWeight=FontWeight.SemiBold }, grid, memberPanel,
            new StackPanel { Orientation=Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Spacing=8, Children={delete,cancel,save} }} } };
        // Focus goes to the name box once the window opens, and awaiting ShowDialog keeps this
        // method pending until the dialog closes.
        win.Opened += (_,_)=>name.Focus(); await win.ShowDialog(owner);
    }
}
