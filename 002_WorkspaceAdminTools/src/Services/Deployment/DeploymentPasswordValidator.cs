/*
 * Checks deployment package passwords against the length and character-class rules, collecting
 * every failed rule rather than stopping at the first. Also generates random passwords that meet
 * those rules from fixed character sets.
 */
using System.Security.Cryptography;

namespace WorkspaceAdminTools.Services.Deployment;

public sealed record DeploymentPasswordValidationResult(bool IsValid, IReadOnlyList<string> Errors);

/// <summary>
/// Deployment package passwords: 12–20 characters with at least one uppercase letter, lowercase
/// letter, number and special character.
/// </summary>
public static class DeploymentPasswordValidator
{
    public const int MinimumLength = 12;
    public const int MaximumLength = 20;
    /// <summary>
    /// The generator's sets leave out I, O, l, 0 and 1. Validate does not use these sets and
    /// accepts any upper-case letter, lower-case letter or digit.
    /// </summary>
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Special = "!@#$%^&*()-_=+[]{}?";

    public static DeploymentPasswordValidationResult Validate(string? password)
    {
        var errors = new List<string>();
        // A null password is checked as empty. It fails the length rule and all four class rules,
        // which gives five errors.
        password ??= string.Empty;
        if (password.Length < MinimumLength || password.Length > MaximumLength)
            errors.Add($"The password must be {MinimumLength}–{MaximumLength} characters long.");
        if (!password.Any(char.IsUpper)) errors.Add("The password must contain an uppercase letter.");
        if (!password.Any(char.IsLower)) errors.Add("The password must contain a lowercase letter.");
        if (!password.Any(char.IsDigit)) errors.Add("The password must contain a number.");
        // Special means neither a letter, a digit nor whitespace. Any symbol or punctuation
        // therefore counts, not only the generator's Special set.
        if (!password.Any(character => !char.IsLetterOrDigit(character) && !char.IsWhiteSpace(character)))
            errors.Add("The password must contain a special character.");
        return new DeploymentPasswordValidationResult(errors.Count == 0, errors);
    }

    /// <summary>A random password of the given length that passes Validate (one of each kind, shuffled).</summary>
    public static string GenerateSecurePassword(int length)
    {
        // Out-of-range lengths are clamped rather than rejected: 8 becomes 12 and 30 becomes 20.
        length = Math.Clamp(length, MinimumLength, MaximumLength);
        var all = Upper + Lower + Digits + Special;
        var characters = new List<char>
        {
            Upper[RandomNumberGenerator.GetInt32(Upper.Length)],
            Lower[RandomNumberGenerator.GetInt32(Lower.Length)],
            Digits[RandomNumberGenerator.GetInt32(Digits.Length)],
            Special[RandomNumberGenerator.GetInt32(Special.Length)]
        };
        while (characters.Count < length) characters.Add(all[RandomNumberGenerator.GetInt32(all.Length)]);
        var shuffled = characters.ToArray();
        // Shuffling with the cryptographic generator means the four guaranteed characters do not
        // always sit in the first four positions.
        RandomNumberGenerator.Shuffle(shuffled.AsSpan());
        return new string(shuffled);
    }
}
