/*
 * Shows the aliases of one group in an organization and lets the user add or remove them through
 * GroupAdminService. The two-argument constructor stores the organization and group and loads the
 * list once the window opens. The parameterless constructor leaves _org null, so loading, adding
 * and removing all return at once. Add and remove both call ChangeAliasAsync; the final flag is
 * true to add and false to remove. On failure they show StandardError, and on success they reload
 * the list.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class GroupAliasesDialog : Window
{
    private sealed partial class AliasDialogModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a SelectedAlias property from this field, and Remove_Click does
        /// nothing while it is null.
        /// </summary>
        [ObservableProperty]
        private WorkspaceGroupAlias? _selectedAlias;
        public ObservableCollection<WorkspaceGroupAlias> Aliases { get; } = [];
    }
    private readonly AliasDialogModel _model = new();
    private readonly GroupAdminService _service = new();
    private OrganizationProfile? _org;
    private string _group = "";
    public GroupAliasesDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        DataContext = _model;
    }
    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so GroupText exists before its Text is
    /// set.
    /// </summary>
    public GroupAliasesDialog(OrganizationProfile org, string group) : this()
    {
        _org = org;
        _group = group;
        GroupText.Text = group;
        Opened += async (_, _) => await LoadAsync();
    }
    private async Task LoadAsync()
    {
        if (_org is null) return;
        var result = await _service.ListAliasesAsync(_org, _group);
        _model.Aliases.Clear();
        foreach (var alias in result.Aliases) _model.Aliases.Add(alias);
        // The list is replaced even when the call fails, so a failed reload shows whatever Aliases
        // holds, not the previous aliases.
        if (!result.Result.Success) await DialogService.ShowAsync("Could not Load Aliases", result.Result.StandardError);
    }
    private async void Add_Click(object? s, RoutedEventArgs e)
    {
        // Whitespace-only input is ignored, and the text is trimmed before sending, so " a@x " is
        // sent as "a@x".
        if (_org is null || string.IsNullOrWhiteSpace(AliasBox.Text)) return;
        var result = await _service.ChangeAliasAsync(_org, _group, AliasBox.Text.Trim(), true);
        // The box keeps its text on failure, so the user can correct it and retry.
        if (!result.Success) await DialogService.ShowAsync("Add Alias Failed", result.StandardError);
        else { AliasBox.Text = ""; await LoadAsync(); }
    }
    private async void Remove_Click(object? s, RoutedEventArgs e)
    {
        if (_org is null || _model.SelectedAlias is null) return;
        var result = await _service.ChangeAliasAsync(_org, _group, _model.SelectedAlias.Alias, false);
        if (!result.Success) await DialogService.ShowAsync("Remove Alias Failed", result.StandardError);
        else await LoadAsync();
    }
    private void Close_Click(object? s, RoutedEventArgs e) => Close();
}
