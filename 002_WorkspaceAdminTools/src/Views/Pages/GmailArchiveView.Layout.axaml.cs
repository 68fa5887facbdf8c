/*
 * Builds the Email Archive page from code. It first adds local styles, then sets a scrolling
 * vertical stack as the content. The stack holds a heading, an availability warning and one card
 * with the archive buttons, current runs, recovery review, queue, past jobs, post-copy guidance
 * and a label preview. Almost every changing piece is a binding by property name, resolved against
 * the control's DataContext, so the view model decides text, visibility, lists and commands. Only
 * the New archive button is wired to a code-behind handler. List sections use FuncDataTemplate
 * factories that call other builder methods to make one control per row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class GmailArchiveView : UserControl
    {
        /// <summary>
        /// Makes a wrapping TextBlock for the long instruction and warning text. It is static
        /// because it reads no instance state. The recovery section and the post-copy expanders use
        /// it so their many sentences stay consistent without repeating the same initializer.
        /// </summary>
        private static TextBlock Paragraph(string text)
        {
            // Wrapping only takes effect when the parent limits the width. Here the parents are
            // vertical StackPanels inside a ScrollViewer, and in Avalonia that ScrollViewer
            // disables horizontal scrolling by default. So each paragraph breaks at the available
            // width instead of growing one long line.
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Adds styles, adds a class and replaces Content each time it runs. A second call on the
        /// same instance would append another copy of all four styles and rebuild the whole tree,
        /// so the structure assumes one call per control. Nearly all dynamic behaviour comes from
        /// string bindings resolved at runtime against the DataContext. Renaming a view model
        /// property without changing the matching string here gives no compile error; the binding
        /// just stops supplying a value.
        /// </summary>
        private void BuildLayout()
        {
            // Puts the pageSurface class on the UserControl itself, so selectors that target that
            // class can style the page root. No style added in this method targets pageSurface.
            Classes.Add("pageSurface");

            // Styles in a control's Styles collection apply to that control's descendants.
            // Avalonia resolves clashing setters by order, not by how specific the selector is.
            // Where this archiveAccess style and the plain Button style added below set the same
            // property, the style added later takes effect. Check the order before moving or
            // changing these entries. No button created in this method carries the archiveAccess
            // class, so the style only matters for buttons built elsewhere inside this control.
            Styles.Add(new Style(x => x.OfType<Button>().Class("archiveAccess"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.White),
                    new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#344054")),
                    new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#D0D5DD")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                    new Setter(Layoutable.MinHeightProperty, 32d),
                }
            });
            // Gives a Border with the pageCard class 14 units of padding. The main card below
            // carries both card and pageCard, and the card style is added after this one and sets
            // Padding to 18. Because the later style wins, that card's padding comes from the card
            // style unless the order changes.
            Styles.Add(new Style(x => x.OfType<Border>().Class("pageCard"))
            {
                Setters =
                {
                    new Setter(Decorator.PaddingProperty, new Thickness(14)),
                }
            });
            // Base sizing for every Button in the page: minimum height 30, padding 10 by 5 and
            // font size 12. It also reaches buttons made by the item templates, because their
            // controls end up inside this control's tree.
            Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                }
            });
            // Look of any Border with the card class: white fill, light grey 1-unit border,
            // rounded corners and 18 padding. Values set directly on an element win over style
            // setters. So the main card's own CornerRadius of 12 overrides this setter, while its
            // Padding still comes from styles.
            Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.White),
                    new Setter(Border.BorderBrushProperty, Brush.Parse("#DDE2E8")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Decorator.PaddingProperty, new Thickness(18)),
                }
            });

            // Created ahead of the tree because a C# object initializer cannot subscribe to an
            // event with +=. The other buttons get their behaviour from Command bindings instead.
            var newArchiveButton = new Button
            {
                Content = "+ New archive",
                Classes = { "primary" },
                Margin = new Thickness(0, 0, 8, 4),
            };
            // Click is an EventHandler of RoutedEventArgs, so OpenArchiveDialog must take an
            // object sender and a RoutedEventArgs. Its enabled state is not bound, unlike the
            // queue's Resume button, so it stays clickable while IsBusy is true.
            newArchiveButton.Click += OpenArchiveDialog;

            // The root is a ScrollViewer holding a vertical stack with 8 units between sections.
            // The page can therefore grow past the window height and scroll. The last children of
            // the main card show a message count and the preview labels, both only when HasPreview
            // is true. The count uses the N0 format, so 12345 appears as "Messages: 12,345" under
            // an en-US culture. The warning Border under the heading binds IsVisible to
            // !IsSupported, Avalonia's negation syntax. It appears only when the view model
            // reports the feature as unsupported, and its text comes from AvailabilityMessage.
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new StackPanel
                        {
                            // The title and subtitle sit 4 units apart, closer than the 8-unit gap
                            // between page sections. This keeps them reading as one heading block.
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock
                                {
                                    // FontSize and FontWeight are set directly on this element,
                                    // and direct values take priority over style setters. A style
                                    // aimed at the pageTitle class can therefore only change other
                                    // properties, such as Foreground or margins.
                                    Text = "Email Archive",
                                    FontSize = 22,
                                    FontWeight = FontWeight.SemiBold,
                                    Classes = { "pageTitle" },
                                },
                                new TextBlock
                                {
                                    Text = "Copy email to a mailbox or group. Account conversion is optional.",
                                    TextWrapping = TextWrapping.Wrap,
                                    FontSize = 13,
                                    Foreground = Brush.Parse("#667085"),
                                },
                            }
                        },
                        new Border
                        {
                            [!Visual.IsVisibleProperty] = new Binding("!IsSupported"),
                            Background = Brush.Parse("#FEF3F2"),
                            BorderBrush = Brush.Parse("#FDA29B"),
                            BorderThickness = new Thickness(1),
                            Padding = new Thickness(10),
                            CornerRadius = new CornerRadius(7),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AvailabilityMessage"),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 12,
                                Foreground = Brush.Parse("#B42318"),
                            }
                        },
                        new Border
                        {
                            Classes = { "card", "pageCard" },
                            CornerRadius = new CornerRadius(12),
                            Child = new StackPanel
                            {
                                Spacing = 10,
                                Children =
                                {
                                    new WrapPanel
                                    {
                                        // A WrapPanel moves buttons to a new row when the card is
                                        // too narrow. The right margin of 8 and bottom margin of 4
                                        // on each button give the gaps between buttons and between
                                        // wrapped rows. Resume and Pause are shown by separate
                                        // flags, ShowResumeArchives and CanPauseArchive, so
                                        // either, both or neither can appear. Their enabled state
                                        // comes only from their commands. The Current archives
                                        // block below appears when HasParallelGroups is true. Each
                                        // ArchiveGroupRunRow gets a control from
                                        // BuildActiveRunItem. The template ignores both lambda
                                        // arguments, so the built control reads its row only
                                        // through the DataContext the ItemsControl gives each item
                                        // container.
                                        Children =
                                        {
                                            newArchiveButton,
                                            new Button
                                            {
                                                Content = "Resume archives",
                                                [!Button.CommandProperty] = new Binding("ResumeArchiveCommand"),
                                                [!Visual.IsVisibleProperty] = new Binding("ShowResumeArchives"),
                                                Classes = { "primary" },
                                                Margin = new Thickness(0, 0, 8, 4),
                                            },
                                            new Button
                                            {
                                                Content = "Pause archives",
                                                [!Button.CommandProperty] = new Binding("PauseArchiveCommand"),
                                                [!Visual.IsVisibleProperty] = new Binding("CanPauseArchive"),
                                                Margin = new Thickness(0, 0, 8, 4),
                                            },
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("HasParallelGroups"),
                                        Spacing = 8,
                                        Children =
                                        {
                                            new TextBlock { Text = "Current archives", FontWeight = FontWeight.SemiBold },
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("ParallelGroups"),
                                                ItemTemplate = new FuncDataTemplate<ArchiveGroupRunRow>((_, _) => BuildActiveRunItem()),
                                            },
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("HasRecoveryReview"),
                                        Spacing = 12,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // Heading of the recovery section, shown only when
                                                // HasRecoveryReview is true. Each
                                                // GmailArchiveRecoveryRow gets a card from
                                                // BuildRecoveryDecisionCard, where the per-message
                                                // choice between treating a copy as done and
                                                // retrying it is expected to be made. The Apply
                                                // button binds IsEnabled to !IsBusy, so it is
                                                // disabled while the view model reports work in
                                                // progress. It also stays subject to
                                                // ApplyRecoveryCommand's own CanExecute.
                                                Text = "Review uncertain copies",
                                                FontSize = 18,
                                                FontWeight = FontWeight.SemiBold,
                                            },
                                            Paragraph("Already copied skips that message. Retry missing copy allows it to be copied again. Check the destination before retrying; search results alone may be delayed."),
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("RecoveryItems"),
                                                ItemTemplate = new FuncDataTemplate<GmailArchiveRecoveryRow>((_, _) => BuildRecoveryDecisionCard()),
                                            },
                                            new Button
                                            {
                                                Content = "Apply decisions and resume",
                                                [!Button.CommandProperty] = new Binding("ApplyRecoveryCommand"),
                                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                                Classes = { "primary" },
                                            },
                                        }
                                    },
                                    new Border
                                    {
                                        BorderBrush = Brush.Parse("#DDE2E8"),
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(8),
                                        Padding = new Thickness(12),
                                        Child = new StackPanel
                                        {
                                            Spacing = 12,
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The header grid has a star column and an Auto
                                                    // column. The Resume queue button takes only the
                                                    // width of its content in column 1, and the title
                                                    // fills the rest. This keeps the button at the right
                                                    // edge at any width. The button repeats the top
                                                    // Resume binding and command but is also disabled
                                                    // while IsBusy is true.
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // Queue section. QueueStatus text comes first.
                                                            // ReturningJobs follow, with their heading shown
                                                            // only when HasReturningJobs is true. QueuedJobs
                                                            // come last, and their heading is always visible.
                                                            // Both lists use GmailArchiveQueueRow items, but
                                                            // returning jobs use BuildJobCard while queued jobs
                                                            // use ArchiveLayoutBuilder.BuildQueuedJobCard. That
                                                            // lets the up-next cards carry the reorder arrows
                                                            // mentioned in the heading. The ReturningJobs
                                                            // ItemsControl has no visibility binding of its own,
                                                            // so an empty list simply shows nothing.
                                                            Text = "Archive queue",
                                                            FontSize = 17,
                                                            FontWeight = FontWeight.SemiBold,
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                        },
                                                        new Button
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Content = "Resume queue",
                                                            [!Button.CommandProperty] = new Binding("ResumeArchiveCommand"),
                                                            [!Visual.IsVisibleProperty] = new Binding("ShowResumeArchives"),
                                                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                                            Classes = { "primary" },
                                                        },
                                                    }
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("QueueStatus"),
                                                    TextWrapping = TextWrapping.Wrap,
                                                },
                                                new TextBlock
                                                {
                                                    Text = "Priority and returning jobs",
                                                    [!Visual.IsVisibleProperty] = new Binding("HasReturningJobs"),
                                                    FontWeight = FontWeight.SemiBold,
                                                },
                                                new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("ReturningJobs"),
                                                    ItemTemplate = new FuncDataTemplate<GmailArchiveQueueRow>((_, _) => BuildJobCard()),
                                                },
                                                new TextBlock
                                                {
                                                    Text = "Up next — use the arrows to change the order",
                                                    FontWeight = FontWeight.SemiBold,
                                                },
                                                new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("QueuedJobs"),
                                                    ItemTemplate = new FuncDataTemplate<GmailArchiveQueueRow>((_, _) => ArchiveLayoutBuilder.BuildQueuedJobCard()),
                                                },
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        BorderBrush = Brush.Parse("#DDE2E8"),
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(8),
                                        Padding = new Thickness(12),
                                        Child = new StackPanel
                                        {
                                            Spacing = 12,
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // Same two-column header as the queue. The Refresh
                                                    // button runs RefreshCompletedJobsCommand, and it
                                                    // has no IsBusy binding, so it is not disabled while
                                                    // IsBusy is true.
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The 30-day wording is fixed text. Which jobs
                                                            // appear is decided by whatever fills CompletedJobs,
                                                            // not by this layout. CompletedJobsStatus sits above
                                                            // the list, and each ArchiveCompletedJobRow gets a
                                                            // control from BuildCompletedJobItem. The expander
                                                            // after this section holds only fixed guidance. Its
                                                            // inner Archive only expander starts open and the
                                                            // offboarding one starts closed. Their buttons run
                                                            // ShowArchiveUserInstructionsCommand and
                                                            // OpenGoogleAdminCommand.
                                                            Text = "Past archives · last 30 days",
                                                            FontSize = 17,
                                                            FontWeight = FontWeight.SemiBold,
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                        },
                                                        new Button
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Content = "Refresh",
                                                            [!Button.CommandProperty] = new Binding("RefreshCompletedJobsCommand"),
                                                        },
                                                    }
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("CompletedJobsStatus"),
                                                    TextWrapping = TextWrapping.Wrap,
                                                },
                                                new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("CompletedJobs"),
                                                    ItemTemplate = new FuncDataTemplate<ArchiveCompletedJobRow>((_, _) => BuildCompletedJobItem()),
                                                },
                                            }
                                        }
                                    },
                                    new Expander
                                    {
                                        Header = "After copying: archive access or account offboarding",
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        Content = new StackPanel
                                        {
                                            Spacing = 12,
                                            Margin = new Thickness(0, 10),
                                            Children =
                                            {
                                                Paragraph("Email Archive only copies email. It does not delete the source account or original messages. Copying mail does not transfer Drive files, calendars or other account data, and does not complete account offboarding."),
                                                new Expander
                                                {
                                                    Header = "Archive only — verify the copies and arrange access",
                                                    IsExpanded = true,
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    Content = new StackPanel
                                                    {
                                                        Spacing = 10,
                                                        Margin = new Thickness(0, 10),
                                                        Children =
                                                        {
                                                            Paragraph("1. Verify every selected destination. Wait for the job to finish, resolve failed messages and messages awaiting confirmation, then check original dates, senders and attachments at the destination. If you selected labels in Detailed mode, only that selection was copied; this is not a full-mailbox archive."),
                                                            Paragraph("2. For a Google Group: add only approved readers as Members, keep conversation history private, and confirm they can read historical conversations using their own accounts. Choose No email for history-only access. Give them the group link and the user instructions below. Use Test access in the job's progress area after messages have imported, then Test completed in its test window to remove membership added for your test. Existing membership is preserved."),
                                                            Paragraph("3. For an archive mailbox: consider Gmail delegation to approved staff using their own work accounts instead of sharing its password. Delegates can read, send and delete mail across the mailbox; delegation does not limit access to one employee's archive label. Only delegate a shared archive mailbox to people authorized for all of its contents. Confirm access from each delegate's account."),
                                                            Paragraph("Archive-only work is complete once the copies and approved access are verified. Keep the source account if that is your plan; deletion is not required. This archive job is a copy operation, not ongoing mail synchronization."),
                                                            new Button
                                                            {
                                                                Content = "View / copy Google Groups user instructions",
                                                                [!Button.CommandProperty] = new Binding("ShowArchiveUserInstructionsCommand"),
                                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                            },
                                                        }
                                                    }
                                                },
                                                new Expander
                                                {
                                                    Header = "Account offboarding — additional administrator steps",
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    Content = new StackPanel
                                                    {
                                                        Spacing = 10,
                                                        Margin = new Thickness(0, 10),
                                                        Children =
                                                        {
                                                            Paragraph("1. Confirm the offboarding plan. Follow your organization's retention and account-access requirements, including any holds. Decide who will own retained files, manage the archive and receive future mail. Keep the source account available until copying and verification are complete; coordinate any access changes with the administrator running the archive."),
                                                            Paragraph("2. Arrange the handover. If staff need to work in a retained source mailbox, consider temporary Gmail delegation to approved colleagues. It grants read, send and delete access and depends on keeping that mailbox available; it is not a replacement for the destination archive. Use delegation on the retained archive mailbox for longer-term access only when its full contents may be shared. Review calendar access, group ownership and other business data separately."),
                                                            Paragraph("3. Verify the final email copy before deleting anything. Complete the archive-only checks above for every destination. A selected-label copy may leave other source messages uncopied. Plan the mail cutover and check messages arriving during the archive so new mail is accounted for before the account is removed."),
                                                            Paragraph("4. When deletion is approved, open admin.google.com, go to Directory → Users and select the former employee. During Google's account-deletion process, use the available data-transfer options to transfer owned Drive files to an appropriate active user. Include private files if required. Check transfer results and resolve failures. Email Archive has not copied those files or other non-email data."),
                                                            Paragraph("5. Set up future mail. After Google releases the former user's address, assign it to the intended Google Group as its address or an appropriate alias. Confirm posting permissions allow intended senders, including external senders if needed, while history remains private. Choose a delivery subscription for members who need future mail in their inbox; No email is for reading in Groups. Send internal and external test messages and verify receipt."),
                                                            Paragraph("6. Finish the handover. Give approved readers the archive link and instructions, verify access from their own accounts, retain an active group owner, and remove temporary delegation or test access that is no longer needed. Record the verified destinations, retained-data owner and future-mail tests in your offboarding checklist."),
                                                            new Button
                                                            {
                                                                Content = "Open admin.google.com",
                                                                [!Button.CommandProperty] = new Binding("OpenGoogleAdminCommand"),
                                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                            },
                                                        }
                                                    }
                                                },
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("PreviewMessageCount") { StringFormat = "Messages: {0:N0}" },
                                        [!Visual.IsVisibleProperty] = new Binding("HasPreview"),
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PreviewLabels"),
                                        [!Visual.IsVisibleProperty] = new Binding("HasPreview"),
                                        ItemTemplate = new FuncDataTemplate<GmailArchiveLabel>((_, _) => ArchiveLayoutBuilder.BuildLabelRow()),
                                    },
                                }
                            }
                        },
                    }
                }
            };
        }
    }
}
