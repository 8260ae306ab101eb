/*
 * Tests for string lookup, culture scoping and the diagnostics export. Strings.Get and
 * Strings.Format read a key table, echo unknown keys, and handle placeholder arguments as the
 * cases show. The tests also check the culture scope for a Revit language, and a diagnostics zip
 * holding redacted logs and a facts file.
 */
using System.Globalization;
using System.IO.Compression;
using TelleNor.Addin.Licensing;
using TelleNor.Addin.Localization;
using TelleNor.Addin.Logging;

namespace TelleNor.Tests.Addin;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel, so tests that write diagnostics zips
/// do not overlap.
/// </summary>
[Collection("Diagnostics zip")]
public class StringsAndDiagnosticsTests
{
    [Fact]
    public void StringsComeFromTheTableInTheUiCultureOrEchoTheKey()
    {
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            // Under pt-BR these keys still return English text.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-BR");
            Assert.Equal("Create", Strings.Get("create"));
            Assert.Equal("no_such_key", Strings.Get("no_such_key"));
            Assert.Equal("The step \"Cards\" failed and was undone.", Strings.Format("fatal_phase_failed", "Cards"));
            // An argument with no placeholder in the text is ignored.
            Assert.Equal("Enter a legend name.", Strings.Format("req_LegendNameEmpty", "Mark"));
            // Missing arguments leave {1} and {2} in the text unchanged.
            Assert.Equal("Legend \"L\" created with {1} items and {2} notices.", Strings.Format("create_short_notices", "L"));
            // Get does no formatting, so {0} stays in the text.
            Assert.Equal("Grouping by {0} needs the Card information style.", Strings.Get("req_GroupedWithoutInfo"));
            // FormatText fills the placeholders of a string that was fetched earlier.
            Assert.Equal("D1: the card could not be placed.", Strings.FormatText(Strings.Get("msg_card_failed"), "D1"));
        }
        finally
        {
            // The UI culture is restored so that later tests are not affected by pt-BR.
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void RevitLanguageSetsTheUiCultureOnlyInsideTheScope()
    {
        var before = CultureInfo.CurrentUICulture;
        // Apply returns a disposable scope; the UI culture is pt-BR only until the scope is
        // disposed.
        using (Veltatro.Revit.VeltatroCulture.Apply(Autodesk.Revit.ApplicationServices.LanguageType.Brazilian_Portuguese))
            Assert.Equal("pt-BR", CultureInfo.CurrentUICulture.Name);
        Assert.Equal(before, CultureInfo.CurrentUICulture);
        // Unknown maps to en-US.
        Assert.Equal("en-US", Veltatro.Revit.VeltatroCulture.For(Autodesk.Revit.ApplicationServices.LanguageType.Unknown).Name);
    }

    [Fact]
    public void DiagnosticsZipHoldsTheRedactedLogsAndTheFacts()
    {
        // The step text holds a licence key and an e-mail address, and both should be redacted in
        // the zip.
        new TempStepLog("DiagnosticsTest").Step("license.activate", "key FL-AB12-CD34-EF56 for jo@example.com");

        var path = DiagnosticsExporter.Export(new RevitFacts { Version = "2026", Build = "26.0", Language = "0 / en-US" });

        Assert.NotNull(path);
        // The zip is written under Sandbox.Home, and its name ends in an eight-digit date and a
        // four-digit time.
        Assert.StartsWith(Sandbox.Home, path);
        Assert.Matches(@"TelleNor-Diagnostics-\d{8}-\d{4}\.zip$", path);
        using var zip = ZipFile.OpenRead(path!);
        var facts = new StreamReader(zip.GetEntry("facts.txt")!.Open()).ReadToEnd();
        Assert.Contains("Revit 2026 (26.0)", facts);
        Assert.Contains("Licence Limited / NoLicense", facts);
        // Log entries are stored under logs/ with the log name as a prefix; the one holding the
        // step is picked out.
        var log = zip.Entries.Where(e => e.FullName.StartsWith("logs/DiagnosticsTest_", StringComparison.Ordinal))
            .Select(e => new StreamReader(e.Open()).ReadToEnd()).Single(t => t.Contains("license.activate"));
        // Each sensitive value is replaced by a bracketed placeholder for its kind.
        Assert.Contains("key [license key] for [e-mail]", log);
    }
}
