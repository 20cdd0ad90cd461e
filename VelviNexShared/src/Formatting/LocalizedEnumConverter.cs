/*
 * Shows enum members as translated text and maps that text back to members, for editors that use
 * type converters. LocalizedTypeRegistry.RegisterEnumConverter attaches it to an enum at runtime.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace VelviNex.Shared.Formatting;

/// <summary>
/// Enum converter that resolves each enum member through the localization pipeline.
/// Reads [LocalizedDescription("key","section")] first;
/// falls back to the standard [Description] using LocalizedAttributeResolver.
/// </summary>
public class LocalizedEnumConverter : EnumConverter
{
    public LocalizedEnumConverter(Type type) : base(type) { }

    public override object? ConvertTo(
        ITypeDescriptorContext? context,
        CultureInfo? culture,
        object? value,
        Type destinationType)
    {
        if (destinationType == typeof(string) && value is not null)
        {
            // An enum's ToString gives the member name; combined flags such as "A, B" or undefined
            // numbers find no field and go to the base converter.
            var name = value.ToString();
            if (!string.IsNullOrEmpty(name))
            {
                var field = EnumType.GetField(name, BindingFlags.Public | BindingFlags.Static);
                if (field is not null)
                {
                    // Prefer LocalizedDescription (has key+section)
                    var ld = field.GetCustomAttribute<LocalizedDescriptionAttribute>();
                    // LocalizedDescriptionAttribute derives from DescriptionAttribute, so it must
                    // be checked first, or the lookup below would also find it and resolve it
                    // without its section.
                    if (ld is not null)
                        return ld.Description;

                    // Fall back to standard Description
                    var d = field.GetCustomAttribute<DescriptionAttribute>();
                    // A plain Description is used as the key with an empty section, as with
                    // TipoPortao's "editor_route.tipo_portao_Entrada".
                    if (d is not null && !string.IsNullOrEmpty(d.Description))
                        return LocalizedAttributeResolver.Resolve(d.Description, string.Empty);
                }
            }
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object? ConvertFrom(
        ITypeDescriptorContext? context,
        CultureInfo? culture,
        object? value)
    {
        // Allow converting from a display string back to the enum value (useful in PropertyGrid editors)
        if (value is string str)
        {
            // Linear scan with an exact, case-sensitive match; if two members share a translation,
            // the one found first wins.
            foreach (var field in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var ld = field.GetCustomAttribute<LocalizedDescriptionAttribute>();
                if (ld is not null && string.Equals(ld.Description, str, StringComparison.Ordinal))
                    return Enum.Parse(EnumType, field.Name);

                var d = field.GetCustomAttribute<DescriptionAttribute>();
                if (d is not null && !string.IsNullOrEmpty(d.Description) &&
                    string.Equals(LocalizedAttributeResolver.Resolve(d.Description, string.Empty), str, StringComparison.Ordinal))
                    return Enum.Parse(EnumType, field.Name);
            }
        }

        // Text that matches no translation, such as a raw member name, is left to the base
        // EnumConverter.
        return base.ConvertFrom(context, culture, value);
    }
}
