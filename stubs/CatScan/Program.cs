// Stand-in for CatScan, the external tool that reads a Domino server through the Notes client
// (run by Belroto.Audit.Usage.Services.Notes and LogConverter). Written from those callers only.
//
// It reads a "Domino" world of plain files in the Notes data folder that the Directory= line of
// the notes.ini (the "=PATH" argument; without it, notes.ini in the first folder on PATH) names:
//   names.nsf.dxl               the local directory: its Server documents are the servers that exist
//   <server CN>/<db path>.dxl   a database on that server: its documents, as DXL
//   <server CN>/<db path>.csv   a log database on that server: its entries, as logscan.txt rows
//                               (Date,Type,Pathname,Name,Count,WebCount,RecordTime; no header)
// "<Local>" (or no -s) is the data folder itself. E.g. server Alpha's catalog.nsf is
// <data>/Alpha/catalog.nsf.dxl, its log.nsf is <data>/Alpha/log.nsf.csv.
//
// Arguments: -s SERVER, -p DBPATH, -o OUTDIR, one of -servers -catalog -nab -logscan -adviser,
// -start TICK, -rowLimit N, =NOTESINI, -id FILE. Sign-in isn't rebuilt: -id and the password in
// USAGE_NOTES_PASSWORD are ignored. It always writes OUTDIR/log.txt; a failure is a line
// "#ERROR# - message" there, with exit code 0. Arguments it can't parse exit with code 2.

using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CatScan;

internal sealed class CatScanException(string message) : Exception(message);

internal static class Program
{
    private static readonly XNamespace Dxl = "http://www.lotus.com/dxl";
    private static readonly UTF8Encoding Utf8 = new(false);

    private static int Main(string[] args)
    {
        string? server = null, dbPath = null, outDir = null, mode = null, start = null, ini = null;
        long? rowLimit = null;
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                string Next() => ++i < args.Length ? args[i] : throw new ArgumentException($"{arg} needs a value");
                switch (arg.ToLowerInvariant())
                {
                    case "-s": server = Next(); break;
                    case "-p": dbPath = Next(); break;
                    case "-o": outDir = Next(); break;
                    case "-id": Next(); break; // sign-in isn't rebuilt
                    case "-start":
                        start = Next();
                        if (!IsTick(start)) throw new ArgumentException($"-start {start}: not 16 hex digits");
                        break;
                    case "-rowlimit":
                        rowLimit = long.TryParse(Next(), out var n) && n >= 0 ? n : throw new ArgumentException($"-rowLimit {args[i]}: not a count");
                        break;
                    case "-servers" or "-catalog" or "-nab" or "-logscan" or "-adviser":
                        mode = mode == null ? arg.ToLowerInvariant() : throw new ArgumentException($"{arg}: only one of -servers, -catalog, -nab, -logscan, -adviser");
                        break;
                    default:
                        ini = arg.StartsWith('=') ? arg[1..] : throw new ArgumentException($"unknown argument {arg}");
                        break;
                }
            }
            if (string.IsNullOrEmpty(outDir)) throw new ArgumentException("-o OUTDIR is required");
            if (mode == null) throw new ArgumentException("one of -servers, -catalog, -nab, -logscan, -adviser is required");
            if (mode == "-adviser" && string.IsNullOrEmpty(dbPath)) throw new ArgumentException("-adviser needs -p DBPATH");
            Directory.CreateDirectory(outDir);
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("CatScan: " + e.Message);
            return 2;
        }

        var log = new List<string> { $"CatScan stand-in {mode} {(string.IsNullOrEmpty(server) ? "<Local>" : server)} {dbPath}".TrimEnd() };
        try
        {
            // Without =NOTESINI, Notes takes the notes.ini in its program folder, which Notes.cs puts first on PATH (";" after it).
            var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
            ini ??= pathVar.Contains(';') ? Path.Combine(pathVar.Split(';')[0], "notes.ini") : "notes.ini";
            var dataDir = ReadDataDirectory(ini);
            switch (mode)
            {
                case "-servers":
                    var servers = ServerNames(dataDir).ToList();
                    File.WriteAllLines(Path.Combine(outDir, "servers.txt"), servers, Utf8);
                    log.Add($"{servers.Count} servers");
                    break;
                case "-catalog":
                    {
                        var (canonical, folder) = FindServer(dataDir, server);
                        var docs = LoadDocuments(folder, "catalog.nsf").ToList();
                        WriteDatabaseList(Path.Combine(outDir, "catalog.dxl"), canonical, "catalog.nsf", docs);
                        log.Add($"{docs.Count} catalog documents");
                        break;
                    }
                case "-nab":
                    {
                        var (_, folder) = FindServer(dataDir, server);
                        var docs = LoadDocuments(folder, "names.nsf").ToList();
                        var names = docs.Where(d => IsForm(d, "Person")).Select(d => new XElement("user", new XAttribute("name", ItemText(d, "FullName") ?? "")))
                            .Concat(docs.Where(d => IsForm(d, "Server")).Select(d => new XElement("server", new XAttribute("name", ItemText(d, "ServerName") ?? ""))))
                            .ToList();
                        Save(new XDocument(new XElement("namelist", OnLines(names))), Path.Combine(outDir, "nab.xml"));
                        log.Add($"{names.Count} names");
                        break;
                    }
                case "-logscan":
                    {
                        var (_, folder) = FindServer(dataDir, server);
                        var rows = LogScan(DatabaseFile(folder, string.IsNullOrEmpty(dbPath) ? "log.nsf" : dbPath, ".csv"), start, rowLimit);
                        File.WriteAllLines(Path.Combine(outDir, "logscan.txt"), rows, Utf8);
                        log.Add($"{rows.Count} log entries");
                        break;
                    }
                case "-adviser":
                    {
                        var (canonical, folder) = FindServer(dataDir, server);
                        var docs = LoadDocuments(folder, dbPath!).ToList();
                        var catalog = docs.Where(d => IsForm(d, "cDb") || IsForm(d, "cUser")).ToList();
                        WriteDatabaseList(Path.Combine(outDir, "catalog.dxl"), canonical, dbPath!, catalog);
                        log.Add($"{catalog.Count} adviser documents");
                        var anonMap = docs.FirstOrDefault(d => IsForm(d, "anonMap"));
                        if (anonMap != null)
                        {
                            WriteDatabaseList(Path.Combine(outDir, "anonMap.dxl"), canonical, dbPath!, [anonMap]);
                            log.Add("anonMap written");
                        }
                        break;
                    }
            }
            log.Add("Done");
        }
        catch (Exception e) when (e is CatScanException or IOException or UnauthorizedAccessException or XmlException)
        {
            log.Add("#ERROR# - " + e.Message);
        }
        File.WriteAllLines(Path.Combine(outDir, "log.txt"), log, Utf8);
        return 0;
    }

    private static bool IsTick(string s) => s.Length == 16 && s.All(Uri.IsHexDigit);

    /// <summary>The data folder that the Directory= line of notes.ini names.</summary>
    private static string ReadDataDirectory(string iniPath)
    {
        if (!File.Exists(iniPath))
        {
            // Notes.ThrowOnError turns a message ending in "1A5)" into "Unable to open ini file".
            throw new CatScanException($"Notes initialization failed: cannot open '{iniPath}' (error 0x1A5)");
        }
        var dir = File.ReadLines(iniPath)
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("Directory=", StringComparison.OrdinalIgnoreCase))
            .Select(l => l["Directory=".Length..].Trim())
            .FirstOrDefault();
        if (string.IsNullOrEmpty(dir)) throw new CatScanException($"No Directory= line in '{iniPath}'");
        if (!Directory.Exists(dir)) throw new CatScanException($"Notes data directory '{dir}' does not exist");
        return dir;
    }

    /// <summary>The canonical names of the Server documents in the local directory.</summary>
    private static IEnumerable<string> ServerNames(string dataDir) =>
        LoadDocuments(dataDir, "names.nsf")
            .Where(d => IsForm(d, "Server"))
            .Select(d => ItemText(d, "ServerName"))
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!);

    /// <summary>The server's canonical name and folder; <c>&lt;Local&gt;</c> (or none) is the data folder.</summary>
    private static (string Canonical, string Folder) FindServer(string dataDir, string? server)
    {
        if (string.IsNullOrEmpty(server) || server.Equals("<Local>", StringComparison.OrdinalIgnoreCase))
        {
            return ("", dataDir);
        }
        var canonical = ServerNames(dataDir).FirstOrDefault(n =>
            Abbreviate(n).Equals(Abbreviate(server), StringComparison.OrdinalIgnoreCase)
            || CommonName(n).Equals(server, StringComparison.OrdinalIgnoreCase))
            ?? throw new CatScanException($"Server {server} is not known in the local directory (names.nsf)");
        var folder = Path.Combine(dataDir, CommonName(canonical));
        if (!Directory.Exists(folder)) throw new CatScanException($"Unable to find path to server {canonical}");
        return (canonical, folder);
    }

    /// <summary>"CN=Alpha/OU=Sales/O=Acme" → "Alpha/Sales/Acme".</summary>
    private static string Abbreviate(string name) =>
        string.Join('/', name.Split('/').Select(p => p.Contains('=') ? p[(p.IndexOf('=') + 1)..] : p).Select(p => p.Trim()));

    private static string CommonName(string name) => Abbreviate(name).Split('/')[0];

    private static string DatabaseFile(string folder, string dbPath, string extension)
    {
        var relative = dbPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        var file = Path.Combine(folder, relative + extension);
        if (!File.Exists(file)) throw new CatScanException($"File does not exist: {dbPath}");
        return file;
    }

    /// <summary>The database's documents (matched by local name, with or without the DXL namespace).</summary>
    private static IEnumerable<XElement> LoadDocuments(string folder, string dbPath)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(DatabaseFile(folder, dbPath, ".dxl"), settings);
        var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
        return root == null ? [] : root.DescendantsAndSelf().Where(e => e.Name.LocalName == "document").ToList();
    }

    private static bool IsForm(XElement doc, string form) =>
        string.Equals((string?)doc.Attribute("form") ?? ItemText(doc, "Form"), form, StringComparison.OrdinalIgnoreCase);

    /// <summary>The first text of the named item (a text or a text list).</summary>
    private static string? ItemText(XElement doc, string itemName) =>
        doc.Elements()
            .Where(e => e.Name.LocalName == "item" && string.Equals((string?)e.Attribute("name"), itemName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(e => e.Descendants().Where(t => t.Name.LocalName == "text"))
            .Select(t => t.Value)
            .FirstOrDefault();

    /// <summary>A &lt;databaselist&gt; with one &lt;database path="SERVER!!PATH"&gt; holding copies of the documents.</summary>
    private static void WriteDatabaseList(string file, string canonical, string dbPath, IEnumerable<XElement> docs)
    {
        var path = canonical.Length == 0 ? dbPath : canonical + "!!" + dbPath;
        Save(new XDocument(new XElement(Dxl + "databaselist", OnLines(
            [new XElement(Dxl + "database", new XAttribute("path", path), OnLines(docs.Select(CopyDocument)))]))), file);
    }

    /// <summary>
    /// The elements each on a line of its own. Notes needs the whitespace between documents: after
    /// DocLoader has read a document the reader stands on the node after it, which Notes then skips.
    /// </summary>
    private static IEnumerable<XNode> OnLines(IEnumerable<XElement> elements) =>
        elements.SelectMany(e => new XNode[] { new XText("\n"), e }).Append(new XText("\n"));

    /// <summary>
    /// A copy of the whole document with every element put in the DXL namespace and the namespace
    /// declarations dropped, so that it is written under the list's default xmlns, without a prefix
    /// (Notes matches rdr.Name == "document"; rich text keeps the DXL namespace that the anonMap reader needs).
    /// </summary>
    private static XElement CopyDocument(XElement doc)
    {
        var copy = new XElement(doc);
        foreach (var e in copy.DescendantsAndSelf())
        {
            e.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            e.Name = Dxl + e.Name.LocalName;
        }
        return copy;
    }

    private static void Save(XDocument xml, string file)
    {
        using var writer = XmlWriter.Create(file, new XmlWriterSettings { Encoding = Utf8 });
        xml.Save(writer);
    }

    /// <summary>The log's rows whose record time is at or after start, in record-time order, at most rowLimit of them.</summary>
    private static List<string> LogScan(string csvFile, string? start, long? rowLimit)
    {
        var rows = new List<(string Tick, string Line)>();
        var number = 0;
        foreach (var line in File.ReadLines(csvFile))
        {
            number++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            // RecordTime is the last of the 7 fields and holds no comma.
            var tick = line[(line.LastIndexOf(',') + 1)..].Trim().Trim('"');
            if (line.IndexOf(',') < 0 || !IsTick(tick))
            {
                throw new CatScanException($"{Path.GetFileName(csvFile)} line {number}: no RecordTime (16 hex digits) in the last field");
            }
            if (start == null || StringComparer.OrdinalIgnoreCase.Compare(tick, start) >= 0)
            {
                rows.Add((tick, line));
            }
        }
        return rows
            .OrderBy(r => r.Tick, StringComparer.OrdinalIgnoreCase)
            .Take(rowLimit is long n ? (int)Math.Min(n, int.MaxValue) : int.MaxValue)
            .Select(r => r.Line)
            .ToList();
    }
}
