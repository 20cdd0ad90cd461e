// Stand-in for six .NET members that Mono's class library (what net48 runs on here) lacks.
// Compiled into the net48 projects only; C# 14 extension blocks add the static members too.
#nullable enable
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

internal static class MonoCompat
{
    extension(ArgumentNullException)
    {
        public static void ThrowIfNull([NotNull] object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null)
                throw new ArgumentNullException(paramName);
        }
    }

    extension(Environment)
    {
        /// <summary>The program that runs this process: under Mono, the mono runtime itself.</summary>
        public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;

        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(HttpClient client)
    {
        public async Task<string> GetStringAsync(string requestUri, CancellationToken cancellationToken)
        {
            using var response = await client.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    extension(HttpContent content)
    {
        public Task<System.IO.Stream> ReadAsStreamAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStreamAsync();
        }
    }

    extension(Application)
    {
        /// <summary>Mono's WinForms has no DPI awareness modes, so none is applied: false.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
