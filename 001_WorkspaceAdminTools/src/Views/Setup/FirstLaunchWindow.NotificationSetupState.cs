/*
 * Holds one organization's notification settings and status text as plain mutable properties with
 * no logic of their own; because the class is private and nested, only the window's own code can
 * create or read it.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using WorkspaceAdminTools.Diagnostics;
using WorkspaceAdminTools.Help;
using WorkspaceAdminTools.Models.Groups;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Directory;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Inventory;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Groups;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.Views.Import;
using AdminWorkspaceGroup = WorkspaceAdminTools.Models.Admin.WorkspaceGroup;
using AdminWorkspaceGroupSettings = WorkspaceAdminTools.Models.Admin.WorkspaceGroupSettings;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
	private sealed class NotificationSetupState
	{
		public Guid OrganizationId {
			get;
			set;
		}

		/// <summary>
		/// Strings start as empty rather than null, so they can be read before anything assigns
		/// them.
		/// </summary>
		public string OrganizationName { get; set; } = "";
		public bool UseAlias {
			get;
			set;
		}

		public string SuggestedAddress { get; set; } = "";
		public string NotificationAddress { get; set; } = "";
		/// <summary>
		/// Starts true, so a new state has email notifications on until code clears it.
		/// </summary>
		public bool EmailNotificationsEnabled { get; set; } = true;
		public string SecurityNotificationEmail { get; set; } = "";
		public bool Verified {
			get;
			set;
		}

		/// <summary>
		/// Stays null until a value is assigned; every other member has a non-null default.
		/// </summary>
		public DateTime? LastTestUtc {
			get;
			set;
		}

		public string BackingGroup { get; set; } = "";
		public string StatusText { get; set; } = "";
		public string SendingUser { get; set; } = "";
		public string SendAsAddress { get; set; } = "";
		/// <summary>
		/// This status and DeliveryStatus start as "NotConfigured" rather than empty, so a new
		/// state carries that literal.
		/// </summary>
		public string SendAsStatus { get; set; } = "NotConfigured";
		public string DeliveryStatus { get; set; } = "NotConfigured";
		public string LastTestResult { get; set; } = "";
	}

}
