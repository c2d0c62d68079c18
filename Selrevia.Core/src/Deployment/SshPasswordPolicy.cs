/*
 * Accepts a password of eight or more characters that contains an uppercase letter, a lowercase
 * letter and a digit.
 */
using System.Linq;

namespace Selrevia.Core.Deployment;

public static class SshPasswordPolicy
{
    public const int MinimumLength = 8;

    public static bool IsValid(string? password)
    {
        return !string.IsNullOrEmpty(password)
            && password.Length >= MinimumLength
            && password.Any(char.IsUpper)
            && password.Any(char.IsLower)
            && password.Any(char.IsDigit);
    }
}
