namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public sealed class ConnectorSetupField
{
    public string Key { get; init; } = "";

    public string Label { get; init; } = "";

    public string Description { get; init; } = "";

    public ConnectorSetupFieldType FieldType { get; init; } =
        ConnectorSetupFieldType.Text;

    /// <summary>
    /// Defaults to false, so every field is optional unless it sets this flag.
    /// </summary>
    public bool IsRequired { get; init; }

    public string DefaultValue { get; init; } = "";

    /// <summary>
    /// Search pattern used by a file selection control.
    /// Example: *.json or gam*.exe
    /// </summary>
    public string FilePattern { get; init; } = "";

    public bool IsAdvanced { get; init; }
}
