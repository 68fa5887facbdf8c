/*
 * Builds the text an administrator hands to people who will read imported email archives in Google
 * Groups: notes for the administrator plus step-by-step instructions for the viewer.
 * ForDestination picks the general guide when the address is null, empty or whitespace, and
 * otherwise calls ForGroup. A non-blank but invalid address therefore surfaces as ForGroup's
 * ArgumentException. ForGroup checks the address, derives a direct group link from its domain and
 * local part, and reuses the general administrator notes as the start of its own.
 */
using System;
using System.Net.Mail;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Safe handoff instructions for reading imported Google Group email archives.</summary>
public sealed record GmailArchiveUserGuide(
    string GroupEmail,
    string ArchiveUrl,
    string AdministratorNotes,
    string UserInstructions)
{
    /// <summary>Uses exact instructions for the selected group, or the general guide when no group is given.</summary>
    public static GmailArchiveUserGuide ForDestination(string? email) =>
        string.IsNullOrWhiteSpace(email) ? General() : ForGroup(email!);

    /// <summary>
    /// The general guide leaves GroupEmail empty and points at the Groups home page. Its
    /// AdministratorNotes also open every group-specific guide, so editing them changes both.
    /// </summary>
    public static GmailArchiveUserGuide General() => new(
        "",
        "https://groups.google.com/",
        """
        Before sharing access

        1. Add each approved viewer as a member of the destination group in WAT → Groups → Membership or Google Admin → Directory → Groups. Do not make someone an owner just to read historical mail.
        2. In the group's settings, allow the approved members to view conversations. Keep the archive private. Confirm Google Groups is available for their work account.
        3. Let some messages import, then use Test access on that job's progress card. Check that historical conversations open. Choose Test completed afterward to remove only the temporary access added for your test. Your test does not prove that another user has access.
        4. Give the viewer the group name or its direct link. Once a destination is selected, this guide includes that group's address and link. Choose Copy user instructions to copy only the viewer's steps.

        The group can be browsed while copying continues; only imported messages are available so far. If the archive remains empty, check job progress, selected source labels, failed messages and conversation-viewing permissions.

        Email Archive only copies messages. It does not delete the original email or the source account. Opening or copying these instructions does not add members or grant access.
        """,
        """
        How to read historical email in Google Groups

        1. Open https://groups.google.com/ in your browser and sign in with the work Google account your administrator approved. If several accounts are signed in, switch to the correct work account.
        2. Choose My groups, then open the archive group named by your administrator. If it is not listed, ask for the group's direct link and confirmation that you were added as a member.
        3. Select Conversations. Open a conversation to read the imported messages and any available attachments.
        4. Use the group's search box to find a sender, subject or keyword. Open search options to narrow the results by author, subject or date. Bookmark the group for next time.

        Historical mail is read on the Google Groups website; it is not a mailbox or folder in your Gmail sidebar. For archive-only access, choose No email in the group's Subscription setting. Subscription choices control delivery of new group messages; they do not download the old archive into Gmail.

        If you see Access denied, check your signed-in account, then ask your administrator to check group membership and Who can view conversations. If the group opens but mail is missing, ask whether the import is still running or covers only selected labels.

        This archive is a copy. Your administrator handles any account offboarding separately.

        Google help: https://support.google.com/a/users/answer/9303221
        Subscription help: https://support.google.com/groups/answer/9792489
        """);

    public static GmailArchiveUserGuide ForGroup(string email)
    {
        // Trimming first keeps surrounding spaces from failing the exact-match check below. The
        // trimmed value is also what gets stored and shown.
        email = email.Trim();
        if (!GroupAdminService.ValidArchiveAddress(email) ||
            !MailAddress.TryCreate(email, out var parsed) ||
            parsed.Address != email)
            throw new ArgumentException("Select a destination Google Group first.");
        string url = "https://groups.google.com/a/" + Uri.EscapeDataString(parsed.Host) +
            "/g/" + Uri.EscapeDataString(parsed.User);
        // These notes are the general notes followed by this group's address and link, then a
        // caveat that only the owner was added and that testing as an owner proves nothing about
        // ordinary members.
        string notes = General().AdministratorNotes + "\n\nFor this group: " + email + "\nArchive link: " + url +
            "\n\nOnly the owner chosen during WAT group creation was added automatically. Other viewers need membership. Test access preserves existing membership and owner roles, so testing as an owner does not prove an ordinary member can read the archive. If the group's primary address changes, reopen these instructions and check the new link.";
        // This is a raw interpolated literal, so the address and link are inserted wherever they
        // appear. The indentation before the closing quotes is stripped from every line.
        string instructions = $"""
        Historical email in Google Groups

        Group: {email}
        Archive link: {url}

        1. Open the archive link and sign in with the work Google account your administrator added to this group. If several Google accounts are signed in, switch to the approved work account.
        2. Open Conversations to browse the historical messages. Open a conversation to read its messages and any available attachments.
        3. Search inside the group using a name, email address, subject word or other keyword. Use the search options beside the search box to narrow by author, subject or date. Older mail may be many pages back; searching is usually quicker.
        4. Bookmark the group for future access. You can also open https://groups.google.com/, choose My groups and select {email}. If the group is hidden from search, use the direct archive link.

        Historical messages are read in Google Groups. They do not appear as an old mailbox in your Gmail sidebar, and choosing Each email does not download the old archive into Gmail. For archive-only access, keep the group subscription set to No email; receiving future group messages is a separate subscription choice.

        If you see Access denied, cannot find the group, or cannot see conversations, check the signed-in account and contact your administrator to confirm membership and conversation-viewing access. If messages are missing, the import may still be in progress or may include only selected source labels; ask your administrator to check its scope and results.

        Treat historical messages and attachments as company information. Reading the archive does not require replying or posting to the group.

        Google help: https://support.google.com/a/users/answer/9303221
        Subscription help: https://support.google.com/groups/answer/9792489
        """;
        // The record carries the trimmed address, not the caller's original string.
        return new(email, url, notes, instructions);
    }
}
