/*
 * Maps view models to views by naming convention: any ViewModelBase matches. Build swaps
 * "ViewModel" for "View" in the full type name and instantiates that type through reflection.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using WorkspaceAdminTools.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;

namespace WorkspaceAdminTools;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param == null)
            return null;
        
        // Every occurrence is replaced, namespace included, so
        // WorkspaceAdminTools.ViewModels.MainViewModel becomes WorkspaceAdminTools.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            // The resolved type needs a public parameterless constructor and must derive from
            // Control, or this line throws.
            return (Control)Activator.CreateInstance(type)!;
        }
        
        // A missing view shows a placeholder naming the type it looked for instead of throwing.
        return new TextBlock { Text = "Not Found: " + name };
    }
    
    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
