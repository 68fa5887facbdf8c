/*
 * Holds vacation auto-reply settings as plain mutable values. Both dates can be left unset, and
 * the subject and message start empty.
 */
using System;

namespace WorkspaceAdminTools.Models.Admin;

public sealed class VacationResponderSettings
{
    public bool Enabled { get; set; }
    public string Subject { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public bool ContactsOnly { get; set; }
    public bool DomainOnly { get; set; }
}
