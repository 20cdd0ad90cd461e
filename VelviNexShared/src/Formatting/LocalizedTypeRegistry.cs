using System;
using System.ComponentModel;

namespace VelviNex.Shared.Formatting;

/// <summary>
/// Registers LocalizedEnumConverter on selected enum types,
/// so PropertyGrid translates each enum value to localized text at runtime.
/// Call once at app startup for each enum type used inside explorable models.
/// </summary>
public static class LocalizedTypeRegistry
{
    /// <summary>
    /// Adds the converter through TypeDescriptor, so it only affects code that asks TypeDescriptor.
    /// Calling this again adds the attribute again.
    /// </summary>
    public static void RegisterEnumConverter(Type enumType)
    {
        ArgumentNullException.ThrowIfNull(enumType);

        if (!enumType.IsEnum)
            throw new ArgumentException("Type must be an enum.", nameof(enumType));

        TypeDescriptor.AddAttributes(enumType,
            new TypeConverterAttribute(typeof(LocalizedEnumConverter)));
    }
}
