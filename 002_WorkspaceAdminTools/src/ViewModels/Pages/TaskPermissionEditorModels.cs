using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// One grantable administrative task within a role.
/// </summary>
public sealed record TaskPermissionDefinition(
    string Group,
    string Label,
    IReadOnlyList<string> ViewPermissions,
    IReadOnlyList<string> WritePermissions,
    string ViewLabel = "View",
    string WriteLabel = "Write")
{
    /// <summary>
    /// Whether this task supports View access.
    /// </summary>
    public bool SupportsView => ViewPermissions.Count > 0;

    /// <summary>
    /// Whether this task supports Write access.
    /// </summary>
    public bool SupportsWrite => WritePermissions.Count > 0;
}

/// <summary>
/// Resolves the current access level for one task.
/// </summary>
public static class TaskPermissionLevelResolver
{
    /// <summary>
    /// Determines the access level represented by a permission set.
    /// </summary>
    /// <param name="definition">The task definition to evaluate.</param>
    /// <param name="permissions">The current role permissions.</param>
    /// <returns>The highest matching access level.</returns>
    public static TaskPermissionLevel Resolve(
        TaskPermissionDefinition definition,
        IReadOnlySet<string> permissions)
    {
        // An empty permission list never counts as held, even though All over an empty list is
        // true. Without the Count check, a task with no view permissions would always resolve to
        // View.
        var hasView = definition.ViewPermissions.Count > 0 &&
                      definition.ViewPermissions.All(permissions.Contains);
        var hasWrite = definition.WritePermissions.Count > 0 &&
                       definition.WritePermissions.All(permissions.Contains);

        // Write requires every write permission, and also every view permission unless the task
        // has none. Example: view {a}, write {b}, role holds {b} only; that resolves to None, not
        // Write.
        if (hasWrite && (hasView || definition.ViewPermissions.Count == 0))
            return TaskPermissionLevel.Write;

        return hasView ? TaskPermissionLevel.View : TaskPermissionLevel.None;
    }
}

/// <summary>
/// Editable state for one task's access level.
/// </summary>
public sealed partial class MemberTaskPermissionChoice : ObservableObject
{
    private TaskPermissionLevel _level;

    /// <summary>
    /// Creates a mutually exclusive access-choice row.
    /// </summary>
    /// <param name="definition">The task definition.</param>
    /// <param name="roleDefaultLevel">The level inherited from the selected Role.</param>
    /// <param name="level">The initial assigned level.</param>
    public MemberTaskPermissionChoice(
        TaskPermissionDefinition definition,
        TaskPermissionLevel roleDefaultLevel,
        TaskPermissionLevel level)
    {
        Definition = definition;
        // RoleDefaultLevel is fixed at construction and is used only for DefaultText.
        RoleDefaultLevel = roleDefaultLevel;
        // OriginalLevel starts at the supplied level and changes only through AcceptCurrentValue.
        // It is the baseline that cancel restores.
        OriginalLevel = level;
        _level = level;
    }

    /// <summary>
    /// Gets the immutable task definition.
    /// </summary>
    public TaskPermissionDefinition Definition { get; }

    /// <summary>
    /// Gets the task label.
    /// </summary>
    public string Label => Definition.Label;

    /// <summary>
    /// Gets a plain explanation of the task's purpose.
    /// </summary>
    public string Description =>
        TaskPermissionDescriptions.ForTask(Definition.Group, Definition.Label);

    /// <summary>
    /// Gets whether View is available for this task.
    /// </summary>
    public bool SupportsView => Definition.SupportsView;

    /// <summary>
    /// Gets whether Write is available for this task.
    /// </summary>
    public bool SupportsWrite => Definition.SupportsWrite;

    /// <summary>
    /// Gets the task-specific view label.
    /// </summary>
    public string ViewLabel => Definition.ViewLabel;

    /// <summary>
    /// Gets the task-specific write label.
    /// </summary>
    public string WriteLabel => Definition.WriteLabel;

    /// <summary>
    /// Gets the access level inherited from the selected Role.
    /// </summary>
    public TaskPermissionLevel RoleDefaultLevel { get; }

    /// <summary>
    /// Gets the effective level when the dialog opened.
    /// </summary>
    public TaskPermissionLevel OriginalLevel { get; private set; }

    /// <summary>
    /// Gets the selected access level.
    /// </summary>
    public TaskPermissionLevel Level
    {
        get => _level;
        private set
        {
            // The radio-style flags are raised only when the level actually changes. All three are
            // raised together so the previously selected option clears.
            if (!SetProperty(ref _level, value)) return;
            OnPropertyChanged(nameof(IsNone));
            OnPropertyChanged(nameof(IsView));
            OnPropertyChanged(nameof(IsWrite));
        }
    }

    /// <summary>
    /// Gets or sets whether no access is selected.
    /// </summary>
    public bool IsNone
    {
        get => Level == TaskPermissionLevel.None;
        // A false value is ignored, because radio bindings clear the old option by sending false.
        // Only the true value selects a level.
        set { if (value) SetLevel(TaskPermissionLevel.None); }
    }

    /// <summary>
    /// Gets or sets whether View access is selected.
    /// </summary>
    public bool IsView
    {
        get => Level == TaskPermissionLevel.View;
        // Selecting View on a task with no view permissions is ignored, and the level is left as
        // it was.
        set { if (value && SupportsView) SetLevel(TaskPermissionLevel.View); }
    }

    /// <summary>
    /// Gets or sets whether Write access is selected.
    /// </summary>
    public bool IsWrite
    {
        get => Level == TaskPermissionLevel.Write;
        // Selecting Write on a task with no write permissions is ignored, and the level is left as
        // it was.
        set { if (value && SupportsWrite) SetLevel(TaskPermissionLevel.Write); }
    }

    /// <summary>
    /// Gets the inherited-access description.
    /// </summary>
    public string DefaultText => "Role default: " + LevelLabel(RoleDefaultLevel);

    /// <summary>
    /// Labels come from the task definition, so a task with custom view or write names shows those
    /// names in the default text.
    /// </summary>
    private string LevelLabel(TaskPermissionLevel level) =>
        level switch
        {
            TaskPermissionLevel.View => ViewLabel,
            TaskPermissionLevel.Write => WriteLabel,
            _ => "None",
        };

    /// <summary>
    /// Applies an access level supported by this task.
    /// </summary>
    /// <param name="level">The requested access level.</param>
    public void SetLevel(TaskPermissionLevel level)
    {
        // Unsupported levels step down to the next supported one: Write falls to View, then to
        // None. The two checks must run in this order so a Write request on a view-less,
        // write-less task ends at None.
        if (level == TaskPermissionLevel.Write && !SupportsWrite)
            level = SupportsView ? TaskPermissionLevel.View : TaskPermissionLevel.None;
        if (level == TaskPermissionLevel.View && !SupportsView)
            level = TaskPermissionLevel.None;

        Level = level;
    }

    /// <summary>
    /// Records the current value as the cancel baseline.
    /// </summary>
    public void AcceptCurrentValue()
    {
        OriginalLevel = Level;
    }
}

/// <summary>
/// A region containing one or more task permission choices.
/// </summary>
public sealed partial class MemberTaskPermissionGroup : ObservableObject
{
    /// <summary>
    /// Gets all task choices in this group.
    /// </summary>
    public ObservableCollection<MemberTaskPermissionChoice> Items { get; } = new();

    private bool _applying;

    /// <summary>
    /// Changing the expanded state also changes the button text and whether the rows are visible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandText))]
    [NotifyPropertyChangedFor(nameof(AreItemsVisible))]
    private bool _isExpanded;

    /// <summary>
    /// Creates a task group.
    /// </summary>
    /// <param name="name">The group name.</param>
    public MemberTaskPermissionGroup(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Gets the group name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a plain explanation of the task group's purpose.
    /// </summary>
    public string Description => TaskPermissionDescriptions.ForGroup(Name);

    /// <summary>
    /// Gets the dependency note, when one exists.
    /// </summary>
    public string DependencyText =>
        string.Equals(Name, "Drive", StringComparison.OrdinalIgnoreCase)
            ? "Permissions / ACLs, Restricted sharing, and Limited Access require View access to Files or Shared Drives so a target can be selected."
            : string.Empty;

    /// <summary>
    /// Gets whether disclosure controls are useful for this group.
    /// </summary>
    public bool HasSubtasks => Items.Count > 1;

    /// <summary>
    /// Gets whether practical subtasks should be displayed.
    /// </summary>
    public bool AreItemsVisible => HasSubtasks && IsExpanded;

    /// <summary>
    /// Gets the disclosure-button text.
    /// </summary>
    public string ExpandText => HasSubtasks
        ? (IsExpanded ? "Collapse" : "Expand")
        : string.Empty;

    /// <summary>
    /// Gets whether the group supports View access.
    /// </summary>
    public bool CanSetView => Items.Any(item => item.SupportsView);

    /// <summary>
    /// Gets whether the group supports Write access.
    /// </summary>
    public bool CanSetWrite => Items.Any(item => item.SupportsWrite);

    private bool MatchesNone => Items.Count > 0
        && Items.All(item => item.Level == TaskPermissionLevel.None);

    /// <summary>
    /// Tasks without View support match only at None, which is where SetLevel clamps them. A
    /// write-only task left at Write therefore makes the group Mixed rather than View.
    /// </summary>
    private bool MatchesView => CanSetView && Items.Count > 0
        && Items.All(item => item.Level == TaskPermissionLevel.View
            || (!item.SupportsView && item.Level == TaskPermissionLevel.None));

    /// <summary>
    /// A task that cannot take Write still counts as matching when it sits at its best lower level.
    /// Example: items support (view+write, view only, neither) and sit at (Write, View, None); that
    /// group reads as Write.
    /// </summary>
    private bool MatchesWrite => CanSetWrite && Items.Count > 0
        && Items.All(item => (item.SupportsWrite && item.Level == TaskPermissionLevel.Write)
            || (!item.SupportsWrite && item.SupportsView && item.Level == TaskPermissionLevel.View)
            || (!item.SupportsView && !item.SupportsWrite && item.Level == TaskPermissionLevel.None));

    /// <summary>
    /// Gets whether child rows currently have different levels.
    /// </summary>
    public bool IsMixed => Items.Count > 0 && !MatchesNone && !MatchesView && !MatchesWrite;

    /// <summary>
    /// Gets or sets whether every supported child is set to None.
    /// </summary>
    public bool IsNone
    {
        get => MatchesNone;
        // A false value is ignored. A true value pushes the level to every child, and SetLevel
        // clamps each child to what that child supports.
        set { if (value) SetAll(TaskPermissionLevel.None); }
    }

    /// <summary>
    /// Gets or sets whether the group is set to View.
    /// </summary>
    public bool IsView
    {
        get => MatchesView;
        set { if (value) SetAll(TaskPermissionLevel.View); }
    }

    /// <summary>
    /// Gets or sets whether the group is set to Write.
    /// </summary>
    public bool IsWrite
    {
        get => MatchesWrite;
        set { if (value) SetAll(TaskPermissionLevel.Write); }
    }

    /// <summary>
    /// Gets the current state label.
    /// </summary>
    public string Summary => IsMixed ? "Mixed" : IsWrite ? "Write" : IsView ? "View" : "None";

    /// <summary>
    /// Adds a task-choice row.
    /// </summary>
    /// <param name="choice">The choice row.</param>
    public void Add(MemberTaskPermissionChoice choice)
    {
        Items.Add(choice);
        // HasSubtasks depends on the item count, so each Add raises it along with the properties
        // derived from it.
        OnPropertyChanged(nameof(HasSubtasks));
        OnPropertyChanged(nameof(AreItemsVisible));
        OnPropertyChanged(nameof(ExpandText));
        // The handler captures this group and is never removed, so the choice keeps a reference to
        // the group for as long as it lives.
        choice.PropertyChanged += (_, args) =>
        {
            // Only Level changes affect the group's derived state. During SetAll these events are
            // skipped, because SetAll notifies once at the end.
            if (!_applying && args.PropertyName == nameof(MemberTaskPermissionChoice.Level))
                NotifyState();
        };
        // Adding a row can change the None, View, Write and Mixed results, so all derived state is
        // raised again.
        NotifyState();
    }

    /// <summary>
    /// Expands or collapses the practical subtasks.
    /// </summary>
    [RelayCommand]
    private void ToggleExpanded()
    {
        // Groups with a single task have no disclosure control, so toggling them is a no-op.
        if (HasSubtasks)
            IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// The guard keeps each child's Level change from raising a full group notification.
    /// NotifyState then runs once after the loop, and the finally clears the flag even if SetLevel
    /// throws.
    /// </summary>
    private void SetAll(TaskPermissionLevel level)
    {
        try
        {
            _applying = true;
            foreach (var item in Items)
                item.SetLevel(level);
        }
        finally
        {
            _applying = false;
        }
        NotifyState();
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(IsNone));
        OnPropertyChanged(nameof(IsView));
        OnPropertyChanged(nameof(IsWrite));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CanSetView));
        OnPropertyChanged(nameof(CanSetWrite));
    }
}

/// <summary>
/// One administrative feature availability switch.
/// </summary>
public sealed partial class OrganizationFeatureControlChoice : ObservableObject
{
    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// Creates an availability switch.
    /// </summary>
    /// <param name="group">The major area.</param>
    /// <param name="label">The feature label.</param>
    /// <param name="permissions">The permissions controlled by the switch.</param>
    /// <param name="isEnabled">The initial availability.</param>
    public OrganizationFeatureControlChoice(
        string group,
        string label,
        IReadOnlyList<string> permissions,
        bool isEnabled)
    {
        Group = group;
        Label = label;
        Permissions = permissions;
        _isEnabled = isEnabled;
    }

    /// <summary>
    /// Gets the major area name.
    /// </summary>
    public string Group { get; }

    /// <summary>
    /// Gets the feature label.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// Gets a plain explanation of the feature's purpose.
    /// </summary>
    public string Description => TaskPermissionDescriptions.ForTask(Group, Label);

    /// <summary>
    /// Gets the permissions controlled by this switch.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; }
}

/// <summary>
/// A major area containing one or more availability switches.
/// </summary>
public sealed partial class OrganizationFeatureControlGroup : ObservableObject
{
    private bool _applying;

    /// <summary>
    /// Creates an availability group.
    /// </summary>
    /// <param name="name">The group name.</param>
    public OrganizationFeatureControlGroup(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Gets the group name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the child switches.
    /// </summary>
    public ObservableCollection<OrganizationFeatureControlChoice> Items { get; } = new();

    /// <summary>
    /// Gets a plain explanation of the group's purpose.
    /// </summary>
    public string Description => TaskPermissionDescriptions.ForGroup(Name);

    /// <summary>
    /// Gets whether more than one child switch exists.
    /// </summary>
    public bool HasSubtasks => Items.Count > 1;

    /// <summary>
    /// Gets or sets whether every child switch is enabled.
    /// </summary>
    public bool IsEnabled
    {
        // An empty group reads as disabled, even though All over an empty list would be true.
        get => Items.Count > 0 && Items.All(item => item.IsEnabled);
        set
        {
            // When every child already has the requested value, nothing is written and no change
            // is raised. With no children both checks pass, so setting either value does nothing.
            if (!value && Items.All(item => !item.IsEnabled)) return;
            if (value && Items.All(item => item.IsEnabled)) return;

            // While _applying is set, child IsEnabled changes do not re-raise the group property.
            // A single notification follows the loop. Unlike SetAll, the flag is not cleared in a
            // finally block.
            _applying = true;
            foreach (var item in Items) item.IsEnabled = value;
            _applying = false;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Adds an availability row.
    /// </summary>
    /// <param name="choice">The availability row.</param>
    public void Add(OrganizationFeatureControlChoice choice)
    {
        Items.Add(choice);
        OnPropertyChanged(nameof(HasSubtasks));
        choice.PropertyChanged += (_, args) =>
        {
            if (!_applying && args.PropertyName == nameof(OrganizationFeatureControlChoice.IsEnabled))
                OnPropertyChanged(nameof(IsEnabled));
        };
    }
}

/// <summary>
/// Stable plain-language task descriptions for access administration.
/// </summary>
public static class TaskPermissionDescriptions
{
    /// <summary>
    /// Gets a simple explanation of a task group's purpose.
    /// </summary>
    /// <param name="group">The task group name.</param>
    /// <returns>A short administrator-facing explanation.</returns>
    public static string ForGroup(string group) => group switch
    {
        "Gmail" => "Manage mailbox access, delivery, identities, and message settings.",
        "Groups" => "Manage Google Groups, their members, and group settings.",
        "Calendar" => "Review calendars and manage calendar access, resources, and events.",
        "Drive" => "Work with Drive files, sharing controls, limited access, and Shared Drives.",
        "Directory" => "Review directory users and run supported account operations.",
        "Directory Sync" => "Configure and run the optional cross-organization directory sync.",
        "Account governance" => "Review and manage accounts that need lifecycle or governance attention.",
        "Oversight" => "Access administrative history, reports, and connection tests.",
        _ => "Control access to this area and its related tasks.",
    };

    /// <summary>
    /// Gets a simple explanation of a specific task.
    /// </summary>
    /// <param name="group">The task group name.</param>
    /// <param name="task">The task label.</param>
    /// <returns>A short administrator-facing explanation.</returns>
    public static string ForTask(string group, string task) => (group, task) switch
    {
        ("Gmail", "Delegation") => "Review or change who can access another user's mailbox.",
        ("Gmail", "Vacation responders") => "Review or update automatic out-of-office replies.",
        ("Gmail", "Forwarding") => "Review or change mailbox forwarding destinations.",
        ("Gmail", "Send-As aliases") => "Review or manage addresses users can send mail from.",
        ("Gmail", "Signatures") => "Review or update users' Gmail signatures.",
        ("Gmail", "Filters") => "Review or manage mailbox filtering rules.",
        ("Gmail", "POP / IMAP") => "Review or change external mail-access settings.",
        ("Groups", "Groups") => "Review or manage groups in the organization.",
        ("Groups", "Membership") => "Review or change group members and roles.",
        ("Groups", "Settings") => "Review or update posting, access, and moderation settings.",
        ("Calendar", "User calendars") => "View calendars associated with organization users.",
        ("Calendar", "Permissions") => "Review or change calendar access permissions.",
        ("Calendar", "Resources") => "Review or manage rooms and other calendar resources.",
        ("Calendar", "Events") => "Review calendars or remove events when required.",
        ("Drive", "Files") => "Review or manage files owned by organization users.",
        ("Drive", "Permissions / ACLs") => "Review or change access granted to Drive items.",
        ("Drive", "Restricted sharing") => "Apply restricted-sharing controls to selected items.",
        ("Drive", "Limited Access") => "Review or change limited-access folder settings.",
        ("Drive", "Shared Drives") => "Review or manage Shared Drives and their contents.",
        ("Directory", "Users") => "Review directory users and suspend accounts when permitted.",
        ("Directory", "Bulk operations") => "Run supported actions across multiple accounts at once.",
        ("Directory Sync", "Directory Sync") => "Configure mappings and run cross-organization synchronization.",
        ("Account governance", "Action Center") => "Review accounts that require administrative follow-up.",
        ("Account governance", "Generic IDs") => "Review or manage shared and non-person accounts.",
        ("Account governance", "Freelancers") => "Review or manage contractor and temporary accounts.",
        ("Oversight", "Audit History") => "View personal or organization-wide administrative activity.",
        ("Oversight", "Reports") => "Open and run available administrative reports.",
        ("Oversight", "Connection test") => "View connection health and capability test results.",
        _ => "Control access to this task.",
    };
}
