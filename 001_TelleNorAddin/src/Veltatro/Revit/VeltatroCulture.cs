using System;
using System.Globalization;
using System.Threading;
using Autodesk.Revit.ApplicationServices;

namespace Veltatro.Revit;

/// <summary>
/// Switches <see cref="Thread.CurrentUICulture"/> to match Revit's UI language around an operation.
/// </summary>
internal static class VeltatroCulture
{
    public static CultureInfo For(LanguageType language)
    {
        // The language enum is mapped by its name, so a renamed or new Revit language value
        // depends on the map knowing that name.
        return VeltatroLanguageMap.CultureFor(language.ToString());
    }

    /// <summary>Scoped override for the duration of an operation (restores on dispose).</summary>
    public static IDisposable Apply(LanguageType language)
    {
        return new Scope(For(language));
    }

    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// Captured before the switch so disposal puts back whatever culture the thread had, even
        /// if another scope changed it earlier.
        /// </summary>
        private readonly CultureInfo _previous;

        public Scope(CultureInfo culture)
        {
            _previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Restores only this thread's culture; disposing on a different thread leaves the original
        /// thread switched.
        /// </summary>
        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = _previous;
        }
    }
}
