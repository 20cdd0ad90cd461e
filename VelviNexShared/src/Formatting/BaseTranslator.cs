/*
 * Base for translators. Load picks a culture and makes it the process default. T turns a key,
 * optionally prefixed with its section, into text through the subclass's ResolveString, caching
 * each result per UI culture.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace VelviNex.Shared.Formatting;

public abstract class BaseTranslator
{
    private readonly ConcurrentDictionary<(string Language, string Section, string Key), string> _stringCache = new();

    protected bool _loaded;
    protected string _currentLang = "en-US";

    protected abstract string ResolveString(string key, string section);

    public string CurrentLanguage => _currentLang;
    public bool IsLoaded => _loaded;

    public virtual void Load(string langCode)
    {
        // Blank input means en-US, and underscores become hyphens, so "pt_BR" is looked up as
        // "pt-BR".
        var requested = string.IsNullOrWhiteSpace(langCode) ? "en-US" : langCode.Trim();
        requested = requested.Replace('_', '-');

        try
        {
            var culture = CultureInfo.GetCultureInfo(requested);
            _currentLang = culture.Name;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch
        {
            var fallback = CultureInfo.GetCultureInfo("en-US");
            _currentLang = fallback.Name;
            CultureInfo.DefaultThreadCurrentCulture = fallback;
            CultureInfo.DefaultThreadCurrentUICulture = fallback;
        }
        finally
        {
            // Runs on both paths, so the previous language's strings are dropped and IsLoaded
            // turns true even after a fallback.
            _stringCache.Clear();
            _loaded = true;
        }
    }

    public string T(string key, string section = "")
    {
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        var normalizedSection = (section ?? "").Trim();
        var resolvedKey = key.Trim();

        if (string.IsNullOrWhiteSpace(normalizedSection))
        {
            // Without a section, the text before the first dot becomes the section:
            // "menu.file.open" gives section "menu", key "file.open"; a leading dot is not split.
            var splitAt = resolvedKey.IndexOf('.', StringComparison.Ordinal);
            if (splitAt > 0)
            {
                normalizedSection = resolvedKey[..splitAt].Trim();
                resolvedKey = resolvedKey[(splitAt + 1)..].Trim();
            }
        }

        // Keyed by the current UI culture, which can differ from _currentLang on a thread with its
        // own culture.
        var cacheKey = (CultureInfo.CurrentUICulture.Name, normalizedSection, resolvedKey);

        if (_stringCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var resolved = ResolveString(resolvedKey, normalizedSection);

        if (!string.IsNullOrEmpty(resolved))
        {
            var finalValue = resolved.Replace("\\n", Environment.NewLine, StringComparison.Ordinal);
            _stringCache[cacheKey] = finalValue;
            return finalValue;
        }

        // A missing key yields a marker such as "[menu.open]", and the marker is cached, so
        // ResolveString is not retried until the next Load.
        var marker = string.IsNullOrWhiteSpace(normalizedSection)
            ? $"[{resolvedKey}]"
            : $"[{normalizedSection}.{resolvedKey}]";

        _stringCache[cacheKey] = marker;
        return marker;
    }
}
