/*
 * Checks a birth date against today's local date and stops at the first failure: a future date, an
 * age under 13, or an age over 120.
 */
using System;

namespace VelviNex.Shared.Validation;

public static class BirthDateValidator
{
    public const int MinAge = 13;
    public const int MaxAge = 120;

    public static ValidationResult Validate(DateTime birthDate)
    {
        var r = new ValidationResult();
        var today = DateTime.Today;

        if (birthDate.Date > today)
        {
            r.AddError("BIRTH_DATE_FUTURE", "Birth date cannot be in the future.");
            return r;
        }

        var age = today.Year - birthDate.Year;
        // Subtracts one while this year's birthday is still ahead. For example, born on 15 June
        // and checked on 14 June thirteen years later, the year difference of 13 becomes 12. A
        // birth on 29 February counts from 1 March in non-leap years.
        if (birthDate.Date > today.AddYears(-age)) age--;

        if (age < MinAge)
        {
            r.AddError("BIRTH_DATE_TOO_YOUNG", $"Must be at least {MinAge} years old.");
            return r;
        }

        if (age > MaxAge)
            r.AddError("BIRTH_DATE_INVALID", "Birth date is invalid.");

        return r;
    }

    public static bool IsValid(DateTime birthDate) => !Validate(birthDate).HasErrors;
}
