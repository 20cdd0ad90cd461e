using System;
using System.Text.RegularExpressions;

namespace VelviNex.Shared.Validation;

public static partial class EmailValidator
{
    /// <summary>
    /// Neither part may contain @ or whitespace, the domain may contain extra dots, and the last
    /// part needs at least two characters. Matching times out after 100 ms and throws.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]{1,64}@[^@\s]{1,255}\.[^@\s]{2,}$", RegexOptions.IgnoreCase, 100)]
    private static partial Regex EmailRegex();

    public static ValidationResult Validate(string? email)
    {
        var r = new ValidationResult();

        if (string.IsNullOrWhiteSpace(email))
        {
            r.AddError("EMAIL_EMPTY", "Email cannot be empty.");
            return r;
        }

        var e = email.Trim();

        if (e.Length > 255)
        {
            r.AddError("EMAIL_TOO_LONG", "Email is too long.");
            return r;
        }

        if (!EmailRegex().IsMatch(e))
            r.AddError("EMAIL_INVALID_FORMAT", "Invalid email format.");

        return r;
    }

    public static bool IsValid(string? email) => !Validate(email).HasErrors;
}
