/*
 * Tests BaseTranslator through a subclass that answers from a dictionary and counts lookups. Load
 * sets the language and the process-wide default cultures, and T resolves "section.key" strings
 * with a cache that lasts until the next Load. LocalizedAttributeResolver.Resolver feeds
 * translated texts to property attributes and to the enum converter that LocalizedTypeRegistry
 * registers. Dispose clears the resolver and the default cultures after each test.
 */
using System.ComponentModel;
using System.Globalization;
using VelviNex.Shared.Formatting;
using VelviNex.Shared.Models.Routes;
using Xunit;

namespace Core.Tests.Account;

[CollectionDefinition(nameof(TranslationTests), DisableParallelization = true)]
public class TranslationCollection { }

/// <summary>Load sets the process-wide default culture, so these tests run alone and restore it.</summary>
[Collection(nameof(TranslationTests))]
public sealed class TranslationTests : IDisposable
{
    /// <summary>
    /// Returns "" for unknown keys, which T is expected to show as bracketed markers. Lookups
    /// counts the calls that get past the cache.
    /// </summary>
    private sealed class DictionaryTranslator : BaseTranslator
    {
        public int Lookups;

        public readonly Dictionary<(string Section, string Key), string> Texts = new()
        {
            [("editor_layout", "gate_type_label")] = "Tipo de portão",
            [("editor_layout", "gate_type_help")] = "Entrada, saída ou ambos",
            [("editor_layout", "cat_basics")] = "Básico",
            [("editor_route", "tipo_portao_Entrada")] = "Entrada",
            [("editor_route", "tipo_portao_Saida")] = "Saída",
            [("", "hello")] = "Olá\\nmundo"
        };

        protected override string ResolveString(string key, string section)
        {
            Lookups++;
            return Texts.GetValueOrDefault((section, key)) ?? "";
        }
    }

    private readonly DictionaryTranslator _t = new();

    public void Dispose()
    {
        LocalizedAttributeResolver.Resolver = null;
        CultureInfo.DefaultThreadCurrentCulture = null;
        CultureInfo.DefaultThreadCurrentUICulture = null;
    }

    [Fact]
    public void Load_picks_the_culture_and_falls_back_to_en_US()
    {
        Assert.False(_t.IsLoaded);
        // "pt_BR", written with an underscore, is accepted as pt-BR and also becomes the default
        // UI culture. Blank or unknown names fall back to en-US.
        _t.Load("pt_BR");
        Assert.Equal(("pt-BR", "pt-BR", true), (_t.CurrentLanguage, CultureInfo.DefaultThreadCurrentUICulture!.Name, _t.IsLoaded));
        _t.Load(" ");
        Assert.Equal("en-US", _t.CurrentLanguage);
        _t.Load("pt_BR");
        _t.Load("not a culture!");
        Assert.Equal("en-US", _t.CurrentLanguage);
    }

    [Fact]
    public void T_resolves_sections_splits_keys_caches_and_marks_missing_ones()
    {
        _t.Load("en-US");
        Assert.Equal("Tipo de portão", _t.T("gate_type_label", "editor_layout"));
        // With no section given, the trimmed key is split at the dot into section and key. The
        // literal backslash-n in a text becomes Environment.NewLine.
        Assert.Equal("Saída", _t.T(" editor_route.tipo_portao_Saida "));
        Assert.Equal("Olá" + Environment.NewLine + "mundo", _t.T("hello"));
        // Missing keys come back as "[section.key]", or as "[key]" with no section. A section
        // passed in keeps a dotted key whole, and a blank key gives "".
        Assert.Equal("[editor_layout.nope]", _t.T("editor_layout.nope"));
        Assert.Equal("[nope]", _t.T("nope"));
        Assert.Equal("[other.a.b]", _t.T("a.b", "other"));
        Assert.Equal("", _t.T(" "));
        int lookups = _t.Lookups;

        // Repeating earlier lookups, hits and misses alike, leaves Lookups unchanged because
        // results are cached. Calling Load again clears that cache, so the next miss is looked up
        // once more.
        Assert.Equal("Saída", _t.T("tipo_portao_Saida", "editor_route"));
        Assert.Equal("[nope]", _t.T("nope"));
        Assert.Equal(lookups, _t.Lookups);

        _t.Load("en-US");
        _t.T("nope");
        Assert.Equal(lookups + 1, _t.Lookups);
    }

    [Fact]
    public void Localized_attributes_resolve_through_the_handed_in_translator()
    {
        // Without a resolver the attribute shows its raw key as DisplayName.
        var tipo = TypeDescriptor.GetProperties(typeof(DadosPortao))[nameof(DadosPortao.Tipo)]!;
        Assert.Equal("gate_type_label", tipo.DisplayName);

        // Passes T as the resolver, so DisplayName, Description and Category resolve to the
        // editor_layout texts.
        LocalizedAttributeResolver.Resolver = _t.T;
        Assert.Equal(("Tipo de portão", "Entrada, saída ou ambos", "Básico"), (tipo.DisplayName, tipo.Description, tipo.Category));

        // A resolver that throws or returns an empty string falls back to the raw key instead of
        // failing.
        LocalizedAttributeResolver.Resolver = (_, _) => throw new InvalidOperationException();
        Assert.Equal("gate_type_label", tipo.DisplayName);
        LocalizedAttributeResolver.Resolver = (_, _) => "";
        Assert.Equal("gate_type_label", tipo.DisplayName);
    }

    [Fact]
    public void The_registered_enum_converter_translates_both_ways()
    {
        LocalizedAttributeResolver.Resolver = _t.T;
        // Registering makes TypeDescriptor hand out LocalizedEnumConverter for TipoPortao. Names
        // come from editor_route.tipo_portao_<member>, and an untranslated member shows its
        // marker. Parsing accepts either the translated text or the plain member name.
        LocalizedTypeRegistry.RegisterEnumConverter(typeof(TipoPortao));
        var converter = TypeDescriptor.GetConverter(typeof(TipoPortao));

        Assert.IsType<LocalizedEnumConverter>(converter);
        Assert.Equal("Entrada", converter.ConvertToString(TipoPortao.Entrada));
        Assert.Equal("[editor_route.tipo_portao_Ambos]", converter.ConvertToString(TipoPortao.Ambos));
        Assert.Equal(TipoPortao.Saida, converter.ConvertFromString("Saída"));
        Assert.Equal(TipoPortao.Entrada, converter.ConvertFromString("Entrada"));
        Assert.Equal(TipoPortao.Saida, converter.ConvertFromString("Saida"));

        // Only enum types are accepted: a class gives ArgumentException and null gives
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => LocalizedTypeRegistry.RegisterEnumConverter(typeof(DadosPortao)));
        Assert.Throws<ArgumentNullException>(() => LocalizedTypeRegistry.RegisterEnumConverter(null!));
    }
}
