/*
 * Lists the operating system and processor combinations that updates target.
 */
namespace WorkspaceAdminTools.Services.Updates;

internal enum UpdatePlatform
{
    MacAppleSilicon,
    MacIntel,
    WindowsX64,
    WindowsArm64
}
