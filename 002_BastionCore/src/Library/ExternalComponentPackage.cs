/*
 * Reads external component packages, checks them and turns them into library definitions. Input is
 * either one JSON text, holding a package with a manifest or a bare ComponentDefinition, or a zip
 * archive with separately named entries. Both paths end in NormalizePackage, which fills a missing
 * id, forces the category and lays out unplaced pins. ValidatePackage reports errors and warnings,
 * and ValidateAndInject refuses a package with any error before converting it and passing the
 * result to StandardLibraryCatalog.RegisterComponent. ImportFromJson and ImportFile chain these
 * steps and turn any exception into a failure tuple carrying its message.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using Bastion.Core.Models;

namespace Bastion.Core.Library;

/// <summary>
/// Raw package contents before conversion; the SVG, SPICE and behavior texts stay plain strings and
/// only reach DefaultParameters in ConvertToComponentDefinition.
/// </summary>
public class ExternalComponentPackage
{
    [JsonPropertyName("manifest")]
    public ComponentManifest Manifest { get; set; } = new ComponentManifest();

    [JsonPropertyName("pins")]
    public List<PinDefinition> Pins { get; set; } = new List<PinDefinition>();

    [JsonPropertyName("svgSymbol")]
    public string? SvgSymbol { get; set; }

    [JsonPropertyName("spiceSubcircuit")]
    public string? SpiceSubcircuit { get; set; }

    [JsonPropertyName("behaviorScript")]
    public string? BehaviorScript { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
}

/// <summary>
/// These defaults apply to any field the JSON leaves out. Category is overwritten by
/// NormalizePackage and ignored by ConvertToComponentDefinition, which both use the fixed imported
/// category.
/// </summary>
public class ComponentManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = "Imported / Custom";

    [JsonPropertyName("subCategory")]
    public string SubCategory { get; set; } = "User Community Modules";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("author")]
    public string Author { get; set; } = "Community";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("package")]
    public string Package { get; set; } = "SOIC-8";

    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = "U";

    [JsonPropertyName("defaultValue")]
    public string DefaultValue { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public double Width { get; set; } = 60;

    [JsonPropertyName("height")]
    public double Height { get; set; } = 40;
}

public class PackageValidationResult
{
    /// <summary>
    /// Only Errors decide validity, so a result with warnings alone is still valid and passes
    /// ValidateAndInject.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    public List<string> Errors { get; } = new List<string>();
    public List<string> Warnings { get; } = new List<string>();
}

public class ExternalComponentImporter
{
    /// <summary>
    /// Case-insensitive names let PascalCase keys from a serialized ComponentDefinition match, and
    /// enum values such as ElectricalType are written as lowercase snake_case names and read from
    /// them.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    /// <summary>
    /// Imports an .edamod component definition package from a JSON text payload.
    /// </summary>
    public ExternalComponentPackage ImportFromEdaMod(string jsonContent)
    {
        try
        {
            // A bare ComponentDefinition JSON comes out of this call with a default Manifest whose
            // Name is empty, so the name check sends it on to the second attempt; a parse
            // exception does the same through the empty catch.
            var package = JsonSerializer.Deserialize<ExternalComponentPackage>(jsonContent, _jsonOptions);
            if (package != null && !string.IsNullOrEmpty(package.Manifest.Name))
            {
                return NormalizePackage(package);
            }
        }
        catch { }

        // Try falling back to reading a standalone ComponentDefinition JSON schema
        try
        {
            var legacyDef = JsonSerializer.Deserialize<ComponentDefinition>(jsonContent, _jsonOptions);
            if (legacyDef != null && !string.IsNullOrEmpty(legacyDef.Name))
            {
                // Only the listed fields carry over. The definition's Symbol and SpiceModel are
                // dropped, Author, Version and Package keep their manifest defaults, and pins and
                // parameters are copied into new collections.
                return NormalizePackage(new ExternalComponentPackage
                {
                    Manifest = new ComponentManifest
                    {
                        Id = legacyDef.Id,
                        Name = legacyDef.Name,
                        Category = "Imported / Custom",
                        SubCategory = legacyDef.SubCategory,
                        Description = legacyDef.Description,
                        Prefix = legacyDef.Prefix,
                        DefaultValue = legacyDef.DefaultValue,
                        Width = legacyDef.Width,
                        Height = legacyDef.Height
                    },
                    Pins = new List<PinDefinition>(legacyDef.Pins),
                    Parameters = new Dictionary<string, object>(legacyDef.DefaultParameters)
                });
            }
        }
        catch { }

        // Reached when both shapes throw or both come back without a name, for example an empty
        // object {} or text that is not JSON.
        throw new FormatException("The provided .edamod file does not match a recognizable component package format.");
    }

    /// <summary>
    /// Imports an advanced .zip component package containing manifest, pins, svg, and spice files.
    /// </summary>
    public ExternalComponentPackage ImportFromZip(Stream zipStream)
    {
        // leaveOpen keeps the caller's stream alive after the archive is disposed, so the caller
        // stays responsible for closing it, as ImportFromZipFile does with its using.
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
        var package = new ExternalComponentPackage();

        // 1. Manifest
        var manifestEntry = archive.GetEntry("manifest.json") ?? archive.GetEntry("metadata.json");
        // GetEntry matches full entry names exactly, so only root-level files count, and when both
        // names exist the first one listed wins. A missing manifest leaves the default one with an
        // empty Name, which ValidatePackage later reports.
        if (manifestEntry != null)
        {
            using var reader = new StreamReader(manifestEntry.Open());
            var content = reader.ReadToEnd();
            package.Manifest = JsonSerializer.Deserialize<ComponentManifest>(content, _jsonOptions) ?? new ComponentManifest();
        }

        // 2. Pins
        var pinsEntry = archive.GetEntry("pins.json");
        if (pinsEntry != null)
        {
            using var reader = new StreamReader(pinsEntry.Open());
            var content = reader.ReadToEnd();
            var pins = JsonSerializer.Deserialize<List<PinDefinition>>(content, _jsonOptions);
            // A pins file that deserializes to null leaves the empty default list; malformed JSON
            // here is not caught, unlike in ImportFromEdaMod, and propagates as an exception.
            if (pins != null) package.Pins = pins;
        }

        // 3. SVG symbol
        var symbolEntry = archive.GetEntry("symbol.svg") ?? archive.GetEntry("icon.svg");
        if (symbolEntry != null)
        {
            using var reader = new StreamReader(symbolEntry.Open());
            package.SvgSymbol = reader.ReadToEnd();
        }

        // 4. SPICE models
        var spiceEntry = archive.GetEntry("model.subckt") ?? archive.GetEntry("circuit.cir");
        // Only the text is read here; its form is checked later in ValidatePackage, and a bad form
        // gives warnings, not errors.
        if (spiceEntry != null)
        {
            using var reader = new StreamReader(spiceEntry.Open());
            package.SpiceSubcircuit = reader.ReadToEnd();
        }

        // 5. Behavior script
        var behaviorEntry = archive.GetEntry("behavior.json");
        if (behaviorEntry != null)
        {
            using var reader = new StreamReader(behaviorEntry.Open());
            package.BehaviorScript = reader.ReadToEnd();
        }

        // Entries with any other name are ignored.
        return NormalizePackage(package);
    }

    /// <summary>
    /// Loads a .zip package from a physical file path.
    /// </summary>
    public ExternalComponentPackage ImportFromZipFile(string filePath)
    {
        // The using disposes the file stream after ImportFromZip returns, because the archive
        // leaves it open.
        using var stream = System.IO.File.OpenRead(filePath);
        return ImportFromZip(stream);
    }

    /// <summary>
    /// Validates fields, paths, pins, and syntax inside an external package payload.
    /// </summary>
    public PackageValidationResult ValidatePackage(ExternalComponentPackage pkg)
    {
        var result = new PackageValidationResult();

        // Every check runs and appends its message, so one call reports all problems at once
        // instead of stopping at the first.
        if (string.IsNullOrWhiteSpace(pkg.Manifest.Name))
            result.Errors.Add("Component manifest is missing a required 'name'.");

        if (pkg.Pins.Count == 0)
            result.Errors.Add("Component has no pins defined. Every electrical component must have at least one pin.");

        // IDs compare case-insensitively, so 'A1' and 'a1' count as duplicates; each blank ID adds
        // its own error and is not recorded as seen.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pin in pkg.Pins)
        {
            if (string.IsNullOrWhiteSpace(pin.PinId))
            {
                result.Errors.Add("One or more pins has an empty 'PinId'.");
            }
            else if (!seenIds.Add(pin.PinId))
            {
                result.Errors.Add($"Duplicate pin ID '{pin.PinId}' found. Pin IDs must be unique.");
            }
        }

        // Validate SPICE model format
        if (!string.IsNullOrWhiteSpace(pkg.SpiceSubcircuit))
        {
            // Both markers are plain substring checks, ignoring case, anywhere in the text, and a
            // missing one only adds a warning.
            var trimmedSpice = pkg.SpiceSubcircuit.Trim();
            if (!trimmedSpice.Contains(".subckt", StringComparison.OrdinalIgnoreCase))
                result.Warnings.Add("SPICE model is missing the '.subckt' declaration header.");
            if (!trimmedSpice.Contains(".ends", StringComparison.OrdinalIgnoreCase))
                result.Warnings.Add("SPICE model is missing the '.ends' termination footer.");
        }

        return result;
    }

    /// <summary>
    /// Validates and registers a package into the Standard Library catalog instantly.
    /// </summary>
    public ComponentDefinition ValidateAndInject(ExternalComponentPackage pkg)
    {
        // Warnings are discarded here; only errors stop the import, joined into one message such
        // as 'Package validation failed: A; B'.
        var validation = ValidatePackage(pkg);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException($"Package validation failed: {string.Join("; ", validation.Errors)}");
        }

        // Validation runs first, so by conversion the manifest has a name and a generated id is
        // never just 'custom:'.
        var definition = ConvertToComponentDefinition(pkg);
        StandardLibraryCatalog.RegisterComponent(definition);
        return definition;
    }

    public ComponentDefinition ConvertToComponentDefinition(ExternalComponentPackage pkg)
    {
        // An explicit manifest id wins; otherwise the name is lowercased with spaces replaced, so
        // 'Op Amp X' gives 'custom:op_amp_x'.
        var id = !string.IsNullOrWhiteSpace(pkg.Manifest.Id) ? pkg.Manifest.Id : $"custom:{pkg.Manifest.Name.ToLowerInvariant().Replace(' ', '_')}";
        // Pin-count sizing applies only when the manifest size is zero or negative. Width 0 with
        // 10 pins gives max(60, 80) = 80; height 0 with 7 pins gives 7/2 = 3 by integer division,
        // then 3*16+20 = 68.
        var width = pkg.Manifest.Width > 0 ? pkg.Manifest.Width : Math.Max(60, pkg.Pins.Count * 8);
        var height = pkg.Manifest.Height > 0 ? pkg.Manifest.Height : Math.Max(40, (pkg.Pins.Count / 2) * 16 + 20);

        // The four indexer entries are applied after the package parameters are copied in, so they
        // replace any keys of the same name from the package.
        var def = new ComponentDefinition
        {
            Id = id,
            Name = pkg.Manifest.Name,
            Category = "Imported / Custom",
            SubCategory = string.IsNullOrWhiteSpace(pkg.Manifest.SubCategory) ? "User Community Modules" : pkg.Manifest.SubCategory,
            Description = pkg.Manifest.Description,
            DefaultValue = !string.IsNullOrWhiteSpace(pkg.Manifest.DefaultValue) ? pkg.Manifest.DefaultValue : pkg.Manifest.Name,
            Prefix = !string.IsNullOrWhiteSpace(pkg.Manifest.Prefix) ? pkg.Manifest.Prefix : "U",
            Symbol = SymbolType.GenericIc,
            Width = width,
            Height = height,
            Pins = new List<PinDefinition>(pkg.Pins),
            SpiceModel = string.IsNullOrWhiteSpace(pkg.SpiceSubcircuit) ? null : pkg.SpiceSubcircuit,
            DefaultParameters = new Dictionary<string, object>(pkg.Parameters)
            {
                ["package"] = pkg.Manifest.Package,
                ["author"] = pkg.Manifest.Author,
                ["version"] = pkg.Manifest.Version,
                ["isImportedCustom"] = true
            }
        };

        // Embed scripts into parameters for runtime simulation/rendering access
        if (!string.IsNullOrEmpty(pkg.SvgSymbol))
            def.DefaultParameters["customSvgSymbol"] = pkg.SvgSymbol;
        // The SPICE text ends up twice on the result, as SpiceModel and as the 'spiceSubcircuit'
        // parameter; an empty string adds no key.
        if (!string.IsNullOrEmpty(pkg.SpiceSubcircuit))
            def.DefaultParameters["spiceSubcircuit"] = pkg.SpiceSubcircuit;
        if (!string.IsNullOrEmpty(pkg.BehaviorScript))
            def.DefaultParameters["behaviorScript"] = pkg.BehaviorScript;

        return def;
    }

    /// <summary>
    /// Changes the given package in place and returns the same object. An id is only generated when
    /// a name exists, so a nameless package keeps an empty id and fails validation on its name
    /// instead.
    /// </summary>
    private static ExternalComponentPackage NormalizePackage(ExternalComponentPackage pkg)
    {
        if (string.IsNullOrWhiteSpace(pkg.Manifest.Id) && !string.IsNullOrWhiteSpace(pkg.Manifest.Name))
        {
            pkg.Manifest.Id = $"custom:{pkg.Manifest.Name.ToLowerInvariant().Replace(' ', '_')}";
        }
        pkg.Manifest.Category = "Imported / Custom";

        // Auto-layout pins on left and right sides if coordinates are zeroed out
        if (pkg.Pins.Count > 0 && pkg.Pins.All(p => p.RelativePosition.X == 0 && p.RelativePosition.Y == 0))
        {
            // Layout runs only when every pin sits at (0,0), so a single placed pin turns it off.
            // The first half, rounded up, goes left at x = -30 and the rest go right at x = 30,
            // each column starting at y = -20 in steps of 16. With 5 pins, half = 3: left pins get
            // y -20, -4 and 12, right pins get y -20 and -4.
            int half = (pkg.Pins.Count + 1) / 2;
            for (int i = 0; i < pkg.Pins.Count; i++)
            {
                bool isLeft = i < half;
                double x = isLeft ? -30 : 30;
                double y = (isLeft ? i : i - half) * 16 - 20;
                pkg.Pins[i].RelativePosition = new Point2D(x, y);
            }
        }

        return pkg;
    }

    /// <summary>
    /// Legacy/Compatibility method for importing from JSON payload directly.
    /// </summary>
    public (bool Success, ComponentDefinition? Component, string? Error) ImportFromJson(string jsonContent)
    {
        try
        {
            // Parse, validation and registration failures all end in this catch, so a false
            // Success can come from any of them and Error holds the exception's message.
            var pkg = ImportFromEdaMod(jsonContent);
            var comp = ValidateAndInject(pkg);
            return (true, comp, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Legacy/Compatibility method for importing from file paths (.json or .zip).
    /// </summary>
    public (bool Success, ComponentDefinition? Definition, string? Error) ImportFile(string filePath)
    {
        try
        {
            // A missing file is reported without an exception; other failures, including
            // unreadable files, come back through the catch with the exception's message.
            if (!System.IO.File.Exists(filePath))
                return (false, null, $"File '{filePath}' does not exist.");

            ExternalComponentPackage pkg;
            // The extension test ignores case, and any path not ending in .zip, whatever its
            // extension, is read as JSON text.
            if (filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var fs = System.IO.File.OpenRead(filePath))
                {
                    pkg = ImportFromZip(fs);
                }
            }
            else
            {
                var json = System.IO.File.ReadAllText(filePath);
                pkg = ImportFromEdaMod(json);
            }

            var comp = ValidateAndInject(pkg);
            return (true, comp, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }
}
