/*
 * Lets descriptions, display names and categories given as attributes be translated at runtime.
 * Each attribute stores a key and section and asks LocalizedAttributeResolver, which calls a
 * host-supplied function and falls back to the raw key.
 */
using System;
using System.ComponentModel;

namespace VelviNex.Shared.Formatting;

public static class LocalizedAttributeResolver
{
    /// <summary>
    /// Null until the host assigns it; until then every attribute shows its raw key.
    /// </summary>
    public static Func<string, string, string>? Resolver { get; set; }

    internal static string Resolve(string key, string section)
    {
        // Read once into a local so a concurrent change cannot swap it between the null check and
        // the call.
        var resolver = Resolver;
        if (resolver is null)
            return key;

        try
        {
            var resolved = resolver(key, section);
            // Empty results and exceptions both fall back to the key, so a failing resolver never
            // stops display.
            return string.IsNullOrEmpty(resolved) ? key : resolved;
        }
        catch
        {
            return key;
        }
    }
}

[AttributeUsage(
    AttributeTargets.All,
    AllowMultiple = false)]
public sealed class LocalizedDescriptionAttribute : DescriptionAttribute
{
    private readonly string _key;
    private readonly string _section;

    public LocalizedDescriptionAttribute(string key, string section = "")
        : base(key)
    {
        _key = key;
        _section = section;
    }

    public string Key => _key;
    public string Section => _section;

    /// <summary>
    /// Computed on every read rather than stored, so a later language change shows up.
    /// </summary>
    public override string Description => LocalizedAttributeResolver.Resolve(_key, _section);
}

[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Method |
    AttributeTargets.Property |
    AttributeTargets.Field,
    AllowMultiple = false)]
public sealed class LocalizedDisplayNameAttribute : DisplayNameAttribute
{
    private readonly string _key;
    private readonly string _section;

    public LocalizedDisplayNameAttribute(string key, string section = "")
        : base(key)
    {
        _key = key;
        _section = section;
    }

    public override string DisplayName => LocalizedAttributeResolver.Resolve(_key, _section);
}

[AttributeUsage(
    AttributeTargets.Property |
    AttributeTargets.Field,
    AllowMultiple = false)]
public sealed class LocalizedCategoryAttribute : CategoryAttribute
{
    private readonly string _key;
    private readonly string _section;

    public LocalizedCategoryAttribute(string key, string section = "")
        : base(key)
    {
        _key = key;
        _section = section;
    }

    /// <summary>
    /// The value argument is ignored; the stored key and section are always used.
    /// </summary>
    protected override string GetLocalizedString(string value)
        => LocalizedAttributeResolver.Resolve(_key, _section);
}
