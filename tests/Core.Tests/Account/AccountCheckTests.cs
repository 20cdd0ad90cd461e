/*
 * Checks the email and birth-date validators by the single error code each returns, and checks
 * that IsValid agrees with an empty error list. Each case expects at most one error, so
 * SingleOrDefault gives null for valid input.
 */
using VelviNex.Shared.Validation;
using Xunit;

namespace Core.Tests.Account;

public class AccountCheckTests
{
    [Theory]
    [InlineData(" ana@example.com ", null)]
    [InlineData("", "EMAIL_EMPTY")]
    [InlineData("ana@example", "EMAIL_INVALID_FORMAT")]
    [InlineData("ana@@example.com", "EMAIL_INVALID_FORMAT")]
    [InlineData("ana @example.com", "EMAIL_INVALID_FORMAT")]
    [InlineData("ana@example.c", "EMAIL_INVALID_FORMAT")]
    public void Email_codes(string email, string? code)
    {
        Assert.Equal(code, EmailValidator.Validate(email).Errors.SingleOrDefault()?.Code);
        Assert.Equal(code is null, EmailValidator.IsValid(email));
    }

    [Fact]
    public void Email_length_limits()
    {
        // 250 letters plus "@x.com" make 256 characters and give EMAIL_TOO_LONG. The next two
        // lines show that 64 letters before the @ pass and 65 fail.
        Assert.Equal("EMAIL_TOO_LONG", EmailValidator.Validate(new string('a', 250) + "@x.com").Errors.Single().Code);
        Assert.False(EmailValidator.IsValid(new string('a', 65) + "@x.com"));
        Assert.True(EmailValidator.IsValid(new string('a', 64) + "@x.com"));
    }

    [Theory]
    [InlineData(13, 0, null)]
    [InlineData(13, 1, "BIRTH_DATE_TOO_YOUNG")]
    [InlineData(0, 1, "BIRTH_DATE_FUTURE")]
    [InlineData(120, 0, null)]
    [InlineData(121, 0, "BIRTH_DATE_INVALID")]
    public void Birth_date_codes(int yearsAgo, int daysLater, string? code)
    {
        // Offsets are counted from today. 13 years ago passes and one day later is too young; 120
        // years passes and 121 is invalid, so both age bounds are inclusive. Tomorrow (0 years, 1
        // day) counts as a future date.
        var birth = DateTime.Today.AddYears(-yearsAgo).AddDays(daysLater);
        Assert.Equal(code, BirthDateValidator.Validate(birth).Errors.SingleOrDefault()?.Code);
        Assert.Equal(code is null, BirthDateValidator.IsValid(birth));
    }
}
