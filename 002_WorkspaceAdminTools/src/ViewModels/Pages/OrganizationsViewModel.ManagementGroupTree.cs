/*
 * Manages the Management Group tree on the organizations page: deleting the selected group,
 * parsing email lists, and rebuilding the rows the grid shows. `_allManagementGroups` holds the
 * full set and `OrganizationalUnits` holds only the visible rows; both fall back to each other
 * when the full set is empty. `DecorateManagementGroups` removes duplicates, fills parent names
 * and inherited emails, orders groups depth-first, and hides those under a collapsed ancestor.
 * `ToggleManagementGroupExpanded` and the parent-picker builder read the same collapsed-id set and
 * parent links, and toggling runs the rebuild again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Updates;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task DeleteOrganizationalUnitAsync()
    {
        // The scope ties this run to the current organization view; once the view changes,
        // awaiting through it throws `StaleOrganizationViewException`, which the outer catch
        // swallows so a stale delete ends silently.
        var organizationScope = BeginOrganizationViewOperation();
        try
        {
        organizationScope.ThrowIfStale();

        // Demo mode uses its own delete and skips the licensing client check, so it works without
        // a cloud connection.
        if (DemoModeRuntime.IsActive)
        {
            if (SelectedOrganizationalUnit is null || IsOuBusy)
                return;

            try
            {
                IsOuBusy = true;
                await organizationScope.Await(DemoDeleteManagementGroupAsync());
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                OuStatus = "Management Group could not be removed: " + ex.Message;
            }
            finally
            {
                // A stale run leaves `IsOuBusy` alone, because it belongs to whatever operation
                // replaced this view.
                if (organizationScope.IsCurrent)
                {
                    IsOuBusy = false;
                    OnPropertyChanged(nameof(CanEditOuGovernance));
                }
            }

            return;
        }

        if (SelectedOrganizationalUnit is null || _organizationLicensingClient is null || IsOuBusy)
            return;

        // Taken before the awaits because `SelectedOrganizationalUnit` can change or become null
        // during the refresh below.
        var path = SelectedOrganizationalUnit.OrganizationalUnitPath;

        try
        {
            IsOuBusy = true;
            OuStatus = "Validating Management Group...";

            var cloudOrganizationId = await organizationScope.Await(
                ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None));

            await organizationScope.Await(_organizationLicensingClient.DeleteOrganizationalUnitGovernanceAsync(
                cloudOrganizationId,
                path));

            await organizationScope.Await(RefreshOrganizationalUnitsAsync());

            // After the refresh the selection may no longer point at the deleted group, so the
            // stored path is the fallback label.
            NotificationService.ShowSuccess(
                    "Management Group removed",
                    SelectedOrganizationalUnit?.DisplayName ?? path);

            // The selection is cleared before the second refresh, so the list reloads with no
            // removed group selected.
            SelectedOrganizationalUnit = null;

            await organizationScope.Await(RefreshOrganizationalUnitsAsync());
        }
        catch (Exception ex) when (ex is not StaleOrganizationViewException)
        {
            OuStatus = "Management Group could not be removed: " + ex.Message;
        }
        finally
        {
            if (organizationScope.IsCurrent)
            {
                IsOuBusy = false;
                OnPropertyChanged(nameof(CanEditOuGovernance));
            }
        }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    private static List<string> ParseManagementGroupEmails(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return new List<string>();

        return Regex.Split(value, @"[,;\r\n]+")
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void DecorateManagementGroups()
    {
        // Prefers the full set so that groups hidden by a collapsed ancestor are not lost on
        // rebuild; the visible rows are used only before the full set has been filled.
        var source = _allManagementGroups.Count > 0
            ? _allManagementGroups.ToList()
            : OrganizationalUnits.ToList();

        // Remove accidental duplicate Management Group nodes before rendering the tree.
        var managementGroups = source
            .Where(x => !string.IsNullOrWhiteSpace(x.ManagementGroupId))
            .GroupBy(x => x.ManagementGroupId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.DisplayName))
                .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.ParentManagementGroupId))
                .ThenByDescending(x => x.UpdatedAt ?? DateTimeOffset.MinValue)
                .First())
            .Concat(source.Where(x => string.IsNullOrWhiteSpace(x.ManagementGroupId)))
            .ToList();

        // The full set is replaced with the de-duplicated list, so later calls and
        // `ResolveInheritedManagementGroupEmails` see one entry per id.
        _allManagementGroups.Clear();
        _allManagementGroups.AddRange(managementGroups);

        var idLookup = managementGroups
            .Where(x => !string.IsNullOrWhiteSpace(x.ManagementGroupId))
            .GroupBy(x => x.ManagementGroupId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.First().DisplayName,
                StringComparer.OrdinalIgnoreCase);

        foreach (var mg in managementGroups)
        {
            // Empty when there is no parent or the parent id matches no known group.
            mg.ParentDisplayName = mg.ParentManagementGroupId is not null &&
                                   idLookup.TryGetValue(mg.ParentManagementGroupId, out var parentName)
                ? parentName
                : "";

            // A fresh visited set per group, so each group's ancestor walk starts clean.
            mg.InheritedGoogleGroupEmails =
                ResolveInheritedManagementGroupEmails(mg, new HashSet<string>());
        }

        var byId = managementGroups
            .Where(x => !string.IsNullOrWhiteSpace(x.ManagementGroupId))
            .GroupBy(x => x.ManagementGroupId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        // Children are keyed by trimmed parent id and sorted by name; top-level groups land under
        // the empty key.
        var children = managementGroups
            .GroupBy(x => (x.ParentManagementGroupId ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var mg in managementGroups)
            mg.HierarchyDisplay = mg.DisplayName;

        var ordered = new List<CloudOrganizationalUnitGovernance>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Roots are groups with no parent or whose parent is not in the set, visited in name
        // order, so each subtree follows its root in depth-first order.
        foreach (var root in managementGroups
                     .Where(x => string.IsNullOrWhiteSpace(x.ParentManagementGroupId) ||
                                 !byId.ContainsKey(x.ParentManagementGroupId))
                     .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Add(root, 0);
        }

        // Groups whose parent is unknown were already placed as roots, so `visited` makes these
        // calls return at once.
        foreach (var orphan in managementGroups
                     .Where(x => !string.IsNullOrWhiteSpace(x.ParentManagementGroupId) &&
                                 !byId.ContainsKey(x.ParentManagementGroupId)))
        {
            Add(orphan, 0);
        }

        // Keep the flat observable collection so the currently-expanded groups
        // and members remain visible. Glyphs provide the tree-style controls.
        var visibleGroups = new List<CloudOrganizationalUnitGovernance>();

        // A group is hidden if any ancestor is collapsed, not only its direct parent; with C under
        // B under A and A collapsed, B and C are hidden and A stays visible. `ancestorGuard` stops
        // the walk if parent links form a cycle.
        foreach (var group in ordered)
        {
            var isHiddenByCollapsedAncestor = false;
            var ancestorId = group.ParentManagementGroupId;
            var ancestorGuard = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (!string.IsNullOrWhiteSpace(ancestorId) && ancestorGuard.Add(ancestorId))
            {
                if (_collapsedManagementGroupIds.Contains(ancestorId))
                {
                    isHiddenByCollapsedAncestor = true;
                    break;
                }

                ancestorId = byId.TryGetValue(ancestorId, out var parent)
                    ? parent.ParentManagementGroupId
                    : null;
            }

            if (!isHiddenByCollapsedAncestor)
                visibleGroups.Add(group);
        }

        // Rows are cleared and re-added rather than replaced, so the same collection object stays
        // bound.
        OrganizationalUnits.Clear();

        foreach (var item in visibleGroups)
            OrganizationalUnits.Add(item);

        void Add(CloudOrganizationalUnitGovernance group, int depth)
        {
            var isCollapsed = !string.IsNullOrWhiteSpace(group.ManagementGroupId) &&
                              _collapsedManagementGroupIds.Contains(group.ManagementGroupId);

            // `visited` guarantees each group appears once, even when children lists overlap or
            // parent links loop.
            if (!visited.Add(group.ManagementGroupId))
                return;

            ordered.Add(group);

            if (!string.IsNullOrWhiteSpace(group.ManagementGroupId) &&
                children.TryGetValue(group.ManagementGroupId, out var nested))
            {
                foreach (var child in nested)
                    Add(child, depth + 1);
            }
        }
    }

    /// <summary>
    /// Returns a label-to-id map for a parent picker, starting with a top-level entry that maps to
    /// an empty id. The current group and all its descendants are left out, so a group cannot be
    /// made its own ancestor.
    /// </summary>
    public Dictionary<string, string> BuildManagementGroupParentMap(string? currentManagementGroupId)
    {
        var source = _allManagementGroups.Count > 0
            ? _allManagementGroups.ToList()
            : OrganizationalUnits.ToList();

        var byId = source
            .Where(x => !string.IsNullOrWhiteSpace(x.ManagementGroupId))
            .GroupBy(x => x.ManagementGroupId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        var children = source
            .GroupBy(x => (x.ParentManagementGroupId ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.OrdinalIgnoreCase);

        var current = (currentManagementGroupId ?? "").Trim();
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Walks down from the current id through `children`; a blank id excludes nothing, and the
        // `excluded` set ends repeat visits.
        void CollectExcluded(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !excluded.Add(id))
                return;

            if (children.TryGetValue(id, out var nested))
            {
                foreach (var child in nested)
                    CollectExcluded(child.ManagementGroupId);
            }
        }

        CollectExcluded(current);

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["No parent — top level"] = ""
        };

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(CloudOrganizationalUnitGovernance group, int depth)
        {
            if (!visited.Add(group.ManagementGroupId) ||
                string.IsNullOrWhiteSpace(group.ManagementGroupId) ||
                excluded.Contains(group.ManagementGroupId))
            {
                return;
            }

            // Each level indents by two spaces plus an arrow; a group at depth 2 named "EU" is
            // labelled "    ↳ EU".
            var prefix = depth == 0
                ? ""
                : new string(' ', depth * 2) + "↳ ";

            var candidate = prefix + group.DisplayName;

            // Labels must be unique keys, so a repeated label gets up to the first eight
            // characters of the id appended; a second "Sales" with id "abcdef123456" becomes
            // "Sales [abcdef12]".
            if (result.ContainsKey(candidate))
                candidate = $"{candidate} [{group.ManagementGroupId.Substring(0, Math.Min(8, group.ManagementGroupId.Length))}]";

            result[candidate] = group.ManagementGroupId;

            if (children.TryGetValue(group.ManagementGroupId, out var nested))
            {
                foreach (var child in nested)
                    Add(child, depth + 1);
            }
        }

        // Roots are chosen the same way as in `DecorateManagementGroups`, but the collapsed state
        // is ignored, so every eligible group is offered.
        foreach (var root in source
                     .Where(x => !string.IsNullOrWhiteSpace(x.ManagementGroupId))
                     .Where(x =>
                         string.IsNullOrWhiteSpace(x.ParentManagementGroupId) ||
                         !byId.ContainsKey(x.ParentManagementGroupId))
                     .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Add(root, 0);
        }

        foreach (var orphan in source
                     .Where(x => !string.IsNullOrWhiteSpace(x.ManagementGroupId))
                     .Where(x =>
                         !string.IsNullOrWhiteSpace(x.ParentManagementGroupId) &&
                         !byId.ContainsKey(x.ParentManagementGroupId)))
        {
            Add(orphan, 0);
        }

        return result;
    }

    public void ToggleManagementGroupExpanded(CloudOrganizationalUnitGovernance group)
    {
        if (group is null)
            return;

        // A trimmed empty id gives nothing to track, so such groups cannot be collapsed.
        var id = (group.ManagementGroupId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(id))
            return;

        // Flips membership: an expanded group becomes collapsed and a collapsed one becomes
        // expanded.
        var collapsed = !_collapsedManagementGroupIds.Contains(id);
        if (collapsed)
            _collapsedManagementGroupIds.Add(id);
        else
            _collapsedManagementGroupIds.Remove(id);

        // The glyph is set before the rebuild so the toggled row shows its new state; the row
        // itself stays visible, since only descendants are filtered.
        group.ManagementGroupTreeGlyph = collapsed ? "▸" : "▾";
        DecorateManagementGroups();
    }

    public bool ManagementGroupHasChildren(CloudOrganizationalUnitGovernance group)
    {
        if (group is null || string.IsNullOrWhiteSpace(group.ManagementGroupId))
            return false;

        // Checks the full set, so children hidden under a collapsed group still count.
        return _allManagementGroups.Any(x =>
            string.Equals(
                x.ParentManagementGroupId,
                group.ManagementGroupId,
                StringComparison.OrdinalIgnoreCase));
    }

    public bool IsManagementGroupCollapsed(CloudOrganizationalUnitGovernance group)
    {
        return group is not null &&
               !string.IsNullOrWhiteSpace(group.ManagementGroupId) &&
               _collapsedManagementGroupIds.Contains(group.ManagementGroupId);
    }

    private void ForceManagementGroupGridRefresh()
    {
        // Copies the rows, then clears and re-adds the same objects in the same order, so any view
        // bound to the collection treats every row as newly added.
        var rows = OrganizationalUnits.ToArray();
        OrganizationalUnits.Clear();
        foreach (var row in rows)
        {
            OrganizationalUnits.Add(row);
        }
    }

    /// <summary>
    /// Google Group targets a Management Group inherits: the groups of its parent and of every
    /// ancestor above it. Each parent id is walked once, so a parent cycle ends the walk.
    /// </summary>
    private List<string> ResolveInheritedManagementGroupEmails(CloudOrganizationalUnitGovernance managementGroup, HashSet<string> visited)
    {
        var parentId = (managementGroup.ParentManagementGroupId ?? "").Trim();
        // No parent, or a parent id already seen on this walk, ends the chain with nothing
        // inherited.
        if (parentId.Length == 0 || !visited.Add(parentId))
        {
            return [];
        }

        // Looks up the parent only in the full set, comparing trimmed ids case-insensitively.
        var parent = _allManagementGroups.FirstOrDefault(x => string.Equals(x.ManagementGroupId?.Trim(), parentId, StringComparison.OrdinalIgnoreCase));
        if (parent is null)
        {
            return [];
        }

        // The parent's own emails come first, then those of its ancestors; if A has [x] and its
        // child B has [y], then C under B inherits [y, x].
        return parent.GoogleGroupEmails
            .Concat(ResolveInheritedManagementGroupEmails(parent, visited))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
