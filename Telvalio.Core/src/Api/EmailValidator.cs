/*
 * Loosely checks that trimmed, non-blank input has exactly one @ and a dot-separated domain with
 * no whitespace.
 */
using System.Text.RegularExpressions;

namespace Telvalio.Core.Api;

public static class EmailValidator
{
    private static readonly Regex Pattern = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled);

    public static bool IsValid(string? email) =>
        !string.IsNullOrWhiteSpace(email) && Pattern.IsMatch(email!.Trim());
}
