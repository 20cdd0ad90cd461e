/*
 * Holds one user's account record as plain settable properties; strings default to empty, Role
 * starts as "user", and ServerUserId stays null until assigned.
 */
using System;

namespace VelviNex.Shared.Models;

public sealed class Profile
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public DateTime BirthDate { get; set; } = DateTime.MinValue;
    public bool AcceptedTerms { get; set; }
    public string RefreshToken { get; set; } = "";
    public bool IsOnline { get; set; }
    public string Role { get; set; } = "user";
    public int? ServerUserId { get; set; }
}
