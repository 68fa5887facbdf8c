using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Null, empty and whitespace-only candidates are skipped. Anything else is appended exactly as
    /// given, so untrimmed values and duplicates are kept.
    /// </summary>
    private static void AddIfWorkspaceFile(string? candidate, List<string> candidates)
    {
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            candidates.Add(candidate);
        }
    }

    internal static TextBox CreateStandardWorkspacePathTextBox(string? storedPath, string normalPlaceholder)
    {
        // A managed path is never shown as text. The box stays empty and the watermark says an
        // imported file is in use, so typing or browsing replaces it.
        bool managed = ManagedResourcePathService.IsManagedPath(storedPath);
        return new TextBox
        {
            Text = managed ? string.Empty : storedPath,
            Watermark = managed
                ? "Imported deployment file — browse or paste a path to replace"
                : normalPlaceholder
        };
    }
}
