/*
 * Scans installed printer-driver folders for XML and text files that look vendor-related, and
 * records for each matching printer what the driver package declares: bidirectional schema paths,
 * OID attributes and lines with keywords. Enrich builds the file list once. Then, for each printer
 * whose identifying fields mention Lexmark, it narrows that list to files naming the printer or
 * driver, falling back to the full list. AnalyzeFile fills three result lists per printer: XML
 * files pass through AnalyzeXmlFile for schema and OID entries, and every file is also scanned
 * line by line. The summary goes into RawProviders, or an exception into ProviderErrors, so one
 * printer's failure does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace WindowsPrinterDiagnostic;

internal static class LexmarkDriverPackageProvider
{
    private static readonly string[] DriverFilePatterns = ["*.xml", "*.gdl", "*.gpd", "*.ini"];
    /// <summary>
    /// A line counts as a keyword hit when it contains any of these, case-insensitively. Short
    /// tokens such as oid and life therefore also match inside longer words.
    /// </summary>
    private static readonly string[] InterestingTokens =
    [
        "toner", "supply", "supplies", "consumable", "consumables", "cartridge", "photoconductor",
        "imaging", "maintenance", "fuser", "pagecount", "page count", "counter", "marker", "life",
        "bidi", "oid"
    ];

    public static void Enrich(IEnumerable<PrinterDiagnostic> printers)
    {
        // Folders that do not exist are dropped before enumeration, and the case-insensitive
        // Distinct removes repeats between the fixed folders and the ProgramData scan.
        var driverDirectories = CandidateDriverDirectories()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only the top level of each folder is searched, one pattern at a time. A file is kept if
        // its name or first 20 lines pass IsLikelyLexmarkDriverFile. This list is shared by every
        // printer.
        var allFiles = driverDirectories
            .SelectMany(directory => DriverFilePatterns.SelectMany(pattern =>
                Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)))
            .Where(IsLikelyLexmarkDriverFile)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var printer in printers)
        {
            if (!IsLexmarkPrinter(printer))
                continue;

            try
            {
                // DefaultIfEmpty adds a single null when nothing matches, and the whitespace
                // filter removes it again, so the result is just the matching files or an empty
                // list.
                var candidateFiles = allFiles
                    .Where(file => FileMentionsPrinterOrDriver(file, printer))
                    .DefaultIfEmpty()
                    .Where(file => !string.IsNullOrWhiteSpace(file))
                    .Cast<string>()
                    .ToList();

                // With no printer-specific match, the whole shared list is analysed instead, so
                // the results can come from files for other models.
                if (candidateFiles.Count == 0)
                    candidateFiles = allFiles;

                var declaredSchemas = new List<Dictionary<string, object?>>();
                var oidHints = new List<Dictionary<string, object?>>();
                var keywordHits = new List<Dictionary<string, object?>>();

                // Only the first 80 files in list order are read. AnalyzedFiles below lists the
                // same 80.
                foreach (var file in candidateFiles.Take(80))
                    AnalyzeFile(file, declaredSchemas, oidHints, keywordHits);

                // Each output list is capped at 300 entries. The flags are true when any schema
                // path or keyword line contains a listed substring; for example, the schema path
                // \Printer.Toner sets DeclaresConsumablePaths. The counter check uses page on
                // schema paths but pagecount on lines. LiveValuesAvailable is always false because
                // nothing here queries the device.
                printer.RawProviders["Lexmark driver package analysis"] = new Dictionary<string, object?>
                {
                    ["DriverDirectories"] = driverDirectories,
                    ["AnalyzedFiles"] = candidateFiles.Take(80).Select(file => new Dictionary<string, object?>
                    {
                        ["path"] = file,
                        ["length"] = new FileInfo(file).Length,
                        ["lastWriteTime"] = File.GetLastWriteTime(file)
                    }).ToList(),
                    ["DeclaredBidiSchemas"] = declaredSchemas.Take(300).ToList(),
                    ["DeclaredOidHints"] = oidHints.Take(300).ToList(),
                    ["KeywordHits"] = keywordHits.Take(300).ToList(),
                    ["DeclaresConsumablePaths"] = declaredSchemas.Any(item => ContainsAny(Convert.ToString(item.GetValueOrDefault("path")),
                            "toner", "supply", "consumable", "cartridge", "photoconductor", "imaging", "maintenance", "fuser"))
                        || keywordHits.Any(item => ContainsAny(Convert.ToString(item.GetValueOrDefault("line")),
                            "toner", "supply", "consumable", "cartridge", "photoconductor", "imaging", "maintenance", "fuser")),
                    ["DeclaresCounterPaths"] = declaredSchemas.Any(item => ContainsAny(Convert.ToString(item.GetValueOrDefault("path")),
                            "page", "counter", "marker", "life"))
                        || keywordHits.Any(item => ContainsAny(Convert.ToString(item.GetValueOrDefault("line")),
                            "pagecount", "counter", "marker", "life")),
                    ["LiveValuesAvailable"] = false,
                    ["Conclusion"] = "O pacote do driver foi analisado. Estes itens indicam caminhos declarados pelo driver, não valores vivos coletados da impressora."
                };
            }
            catch (Exception ex)
            {
                // The error is stored under the same key as the success result, and the loop
                // continues with the next printer.
                printer.ProviderErrors["Lexmark driver package analysis"] = ExceptionInfo.From(ex);
            }
        }
    }

    /// <summary>
    /// Yields the 3 and PCC subfolders of the x64 and W32X86 spooler driver folders under the
    /// system directory, then each top-level ProgramData folder whose name starts with Lexmark. The
    /// ProgramData enumeration runs lazily inside Enrich's query, outside its per-printer try
    /// block.
    /// </summary>
    private static IEnumerable<string> CandidateDriverDirectories()
    {
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (!string.IsNullOrWhiteSpace(system))
        {
            yield return Path.Combine(system, "spool", "drivers", "x64", "3");
            yield return Path.Combine(system, "spool", "drivers", "x64", "PCC");
            yield return Path.Combine(system, "spool", "drivers", "W32X86", "3");
            yield return Path.Combine(system, "spool", "drivers", "W32X86", "PCC");
        }

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(programData))
        {
            foreach (var directory in Directory.EnumerateDirectories(programData, "Lexmark*", SearchOption.TopDirectoryOnly))
                yield return directory;
        }
    }

    /// <summary>
    /// A file is accepted by name if the name contains lex or lmad or starts with LM. Otherwise its
    /// first 20 lines are joined and searched for Lexmark. A file that cannot be read is rejected
    /// rather than ending the scan.
    /// </summary>
    private static bool IsLikelyLexmarkDriverFile(string file)
    {
        var name = Path.GetFileName(file);
        if (name.Contains("lex", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("LM", StringComparison.OrdinalIgnoreCase)
            || name.Contains("lmad", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            var sample = File.ReadLines(file).Take(20).Aggregate(string.Empty, (acc, line) => acc + "\n" + line);
            return sample.Contains("Lexmark", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Files whose names contain lex or lmad match every Lexmark printer. Other files match when
    /// any non-blank name, driver name, model or manufacturer of the printer appears in their first
    /// 120 lines. A printer with all four fields blank matches only by file name.
    /// </summary>
    private static bool FileMentionsPrinterOrDriver(string file, PrinterDiagnostic printer)
    {
        var name = Path.GetFileName(file);
        if (name.Contains("lex", StringComparison.OrdinalIgnoreCase) || name.Contains("lmad", StringComparison.OrdinalIgnoreCase))
            return true;

        var tokens = new[] { printer.Name, printer.DriverName, printer.Model, printer.Manufacturer }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .ToList();

        try
        {
            var sample = File.ReadLines(file).Take(120).Aggregate(string.Empty, (acc, line) => acc + "\n" + line);
            return tokens.Any(token => sample.Contains(token, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// XML files are parsed for structure first and then re-read as plain text like every other
    /// file. Each matching line is recorded with its 1-based number, cut to 500 characters. A read
    /// error here is not caught locally, so it ends the analysis for the current printer.
    /// </summary>
    private static void AnalyzeFile(string file, List<Dictionary<string, object?>> schemas, List<Dictionary<string, object?>> oidHints, List<Dictionary<string, object?>> keywordHits)
    {
        if (Path.GetExtension(file).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            AnalyzeXmlFile(file, schemas, oidHints);

        var lines = File.ReadLines(file);
        var lineNumber = 0;
        foreach (var line in lines)
        {
            lineNumber++;
            if (ContainsAny(line, InterestingTokens))
            {
                keywordHits.Add(new Dictionary<string, object?>
                {
                    ["file"] = file,
                    ["lineNumber"] = lineNumber,
                    ["line"] = line.Length > 500 ? line[..500] : line
                });
            }
        }
    }

    /// <summary>
    /// An XML file that fails to load is skipped without an error. AnalyzeFile still scans its
    /// lines as text.
    /// </summary>
    private static void AnalyzeXmlFile(string file, List<Dictionary<string, object?>> schemas, List<Dictionary<string, object?>> oidHints)
    {
        XDocument document;
        try
        {
            document = XDocument.Load(file, LoadOptions.SetLineInfo);
        }
        catch
        {
            return;
        }

        // Every element at any depth is visited. An element with a name, query or filter attribute
        // becomes a schema entry, and one with an oid attribute becomes an OID hint, so a single
        // element can produce both.
        foreach (var element in document.Descendants())
        {
            // Line numbers exist here because the document was loaded with SetLineInfo.
            var lineInfo = (IXmlLineInfo)element;
            var name = AttributeValue(element, "name");
            var oid = AttributeValue(element, "oid");
            var type = AttributeValue(element, "type");
            var query = AttributeValue(element, "query");
            var filter = AttributeValue(element, "filter");
            var path = BuildSchemaPath(element);

            if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(query) || !string.IsNullOrWhiteSpace(filter))
            {
                schemas.Add(new Dictionary<string, object?>
                {
                    ["file"] = file,
                    ["lineNumber"] = lineInfo.HasLineInfo() ? lineInfo.LineNumber : null,
                    ["element"] = element.Name.LocalName,
                    ["name"] = name,
                    ["path"] = path,
                    ["type"] = type,
                    ["query"] = query,
                    ["filter"] = filter
                });
            }

            if (!string.IsNullOrWhiteSpace(oid))
            {
                oidHints.Add(new Dictionary<string, object?>
                {
                    ["file"] = file,
                    ["lineNumber"] = lineInfo.HasLineInfo() ? lineInfo.LineNumber : null,
                    ["element"] = element.Name.LocalName,
                    ["name"] = name,
                    ["path"] = path,
                    ["oid"] = oid,
                    ["type"] = type
                });
            }
        }
    }

    /// <summary>
    /// Walks from the element up to the root, pushing each non-blank name attribute onto a stack so
    /// the names come out root-first. For an element named Toner inside one named Printer, the
    /// result is \Printer.Toner. Unnamed ancestors are skipped, and a chain with no names gives an
    /// empty string.
    /// </summary>
    private static string BuildSchemaPath(XElement element)
    {
        var parts = new Stack<string>();
        var current = element;
        while (current is not null)
        {
            var name = AttributeValue(current, "name");
            if (!string.IsNullOrWhiteSpace(name))
                parts.Push(name);
            current = current.Parent;
        }

        return parts.Count == 0 ? string.Empty : "\\" + string.Join('.', parts);
    }

    /// <summary>
    /// Matches the attribute by local name, ignoring case and namespace, and returns the first
    /// match's value or null.
    /// </summary>
    private static string? AttributeValue(XElement element, string localName)
        => element.Attributes().FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Null fields become empty text in the interpolation, so Lexmark appearing in any one of the
    /// four fields selects the printer.
    /// </summary>
    private static bool IsLexmarkPrinter(PrinterDiagnostic printer)
        => $"{printer.Manufacturer} {printer.Model} {printer.DriverName} {printer.Name}".Contains("Lexmark", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank text never matches. Otherwise, one token contained case-insensitively is
    /// enough.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] tokens)
        => !string.IsNullOrWhiteSpace(text) && tokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static bool ContainsAny(string? text, IEnumerable<string> tokens)
        => !string.IsNullOrWhiteSpace(text) && tokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
}
