using AngleSharp.Dom;
using QuasaZo.Models;
using System.Reflection;
using System.Text.Json;

namespace QuasaZo.Checking.Checks;

/// <summary>
/// Validates JSON-LD structured data (<c>&lt;script type="application/ld+json"&gt;</c>) that is
/// embedded directly in the HTML. Every JSON-LD block must parse as valid JSON.
///
/// Beyond raw JSON well-formedness, this check also validates the data against the official
/// schema.org vocabulary (<c>@type</c>, <c>@context</c>, property names, and the
/// <c>rdfs:range</c> of each property) and against Google's structured data documentation
/// (<c>https://developers.google.com/search/docs/appearance/structured-data</c>) for the most
/// widely used rich result types.
///
/// Note: this check only inspects the inline JSON-LD script blocks; Microdata and RDFa are not
/// examined.
/// </summary>
public sealed class StructuredDataCheck : ICheck
{
    private const string CheckName = "Structured Data";

    /// <summary>
    /// Resource names are the assembly's default namespace plus the file path; renaming or moving
    /// the text files without updating these makes the static initializers throw on first use of
    /// this class.
    /// </summary>
    private const string SchemaOrgTypesResource = "QuasaZo.Checking.Checks.SchemaOrgTypes.txt";
    private const string SchemaOrgPropertyRangesResource = "QuasaZo.Checking.Checks.SchemaOrgPropertyRanges.txt";
    private const string SchemaOrgSubclassesResource = "QuasaZo.Checking.Checks.SchemaOrgSubclasses.txt";

    /// <summary>
    /// The complete set of schema.org type (Class) names from the official vocabulary at
    /// https://schema.org/Class, used to reject undocumented <c>@type</c> values.
    /// </summary>
    private static readonly HashSet<string> KnownSchemaOrgTypes = LoadKnownSchemaOrgTypes();

    /// <summary>
    /// The complete property-name → expected-range mapping from https://schema.org/Property.
    /// Each property maps to the set of schema.org types its values are expected to be an
    /// instance of (the property's <c>schema:rangeIncludes</c>).
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> PropertyRanges = LoadPropertyRanges();

    /// <summary>
    /// The ancestor closure of the schema.org class hierarchy, built from the embedded snapshot.
    /// For each type, this set contains the type itself plus every ancestor type — i.e. every
    /// type a value of the key type is assignable to via rdfs:subClassOf.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> TypeAncestors = LoadTypeAncestors();

    /// <summary>
    /// Google's rich result special requirements as documented at
    /// https://developers.google.com/search/docs/appearance/structured-data. Only the types the
    /// application tracks are listed here. <c>Required</c> properties produce an
    /// <see cref="Severity.Error"/> when absent; <c>Recommended</c> properties produce a
    /// <see cref="Severity.Warning"/>.
    /// </summary>
    private static readonly Dictionary<string, TypeSchema> SchemasByType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Article"] = new(Required: [], Recommended: ["headline", "author", "datePublished", "image"]),
        ["NewsArticle"] = new(Required: [], Recommended: ["headline", "author", "datePublished", "image"]),
        ["BlogPosting"] = new(Required: [], Recommended: ["headline", "author", "datePublished", "image"]),
        ["Product"] = new(Required: ["name"], Recommended: ["image", "description", "offers"]),
        ["Recipe"] = new(Required: ["name", "image", "recipeIngredient", "recipeInstructions"], Recommended: ["author", "datePublished"]),
        ["Event"] = new(Required: ["name", "startDate", "location"], Recommended: ["endDate", "description", "image", "offers"]),
        ["Organization"] = new(Required: ["name"], Recommended: ["url", "logo"]),
        ["LocalBusiness"] = new(Required: ["name", "address"], Recommended: ["telephone", "openingHours"]),
        ["BreadcrumbList"] = new(Required: ["itemListElement"], Recommended: []),
        ["FAQPage"] = new(Required: ["mainEntity"], Recommended: []),
        ["Question"] = new(Required: ["name", "acceptedAnswer"], Recommended: []),
        ["Review"] = new(Required: ["itemReviewed", "reviewRating"], Recommended: ["author", "datePublished"]),
        ["VideoObject"] = new(Required: ["name", "thumbnailUrl", "uploadDate", "description"], Recommended: ["contentUrl", "duration"]),
        ["HowTo"] = new(Required: ["name"], Recommended: ["step", "totalTime"]),
        ["Person"] = new(Required: ["name"], Recommended: []),
        ["WebSite"] = new(Required: ["name", "url"], Recommended: []),
        ["WebPage"] = new(Required: [], Recommended: ["name", "url"])
    };

    /// <summary>
    /// Reads one type name per line; blank lines are skipped and duplicates collapse in the
    /// case-insensitive set, so "product" and "Product" count as the same type.
    /// </summary>
    private static HashSet<string> LoadKnownSchemaOrgTypes()
    {
        using var reader = OpenResource(SchemaOrgTypesResource);
        var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.ReadLine() is { } line)
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                types.Add(trimmed);
            }
        }
        return types;
    }

    /// <summary>
    /// Each line has the form "property=TypeA|TypeB". Lines with no '=' or with '=' first, a blank
    /// property name, or no listed types are ignored; a repeated property name replaces the earlier
    /// entry instead of merging.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadPropertyRanges()
    {
        using var reader = OpenResource(SchemaOrgPropertyRangesResource);
        var ranges = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        while (reader.ReadLine() is { } line)
        {
            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var propertyName = line[..separator].Trim();
            if (propertyName.Length == 0)
            {
                continue;
            }

            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in line[(separator + 1)..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                expected.Add(value);
            }

            if (expected.Count > 0)
            {
                ranges[propertyName] = expected;
            }
        }
        return ranges;
    }

    /// <summary>
    /// Types that appear only as parents, never as a key before '=', get no closure entry, so
    /// IsAssignableToAnyRange treats them as unknown and accepts them.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadTypeAncestors()
    {
        // First pass: load the direct subclass relation from the embedded schema.org snapshot.
        var direct = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using (var reader = OpenResource(SchemaOrgSubclassesResource))
        {
            while (reader.ReadLine() is { } line)
            {
                var separator = line.IndexOf('=');
                // Unlike the range loader, a leading '=' is allowed here, but it gives an empty
                // child name and the line is still skipped below.
                if (separator < 0)
                {
                    continue;
                }

                var childType = line[..separator].Trim();
                if (childType.Length == 0)
                {
                    continue;
                }

                var parentTypes = new List<string>();
                foreach (var parentType in line[(separator + 1)..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    parentTypes.Add(parentType);
                }

                // A line with a child but no parents still stores an empty list, so the type gets
                // a closure of just itself and counts as known.
                direct[childType] = parentTypes;
            }
        }

        // Second pass: compute the ancestor closure (type → {self} ∪ ancestors). For each type,
        // a value typed T is assignable to a property range R exactly when R ∈ closure[T].
        var closure = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in direct.Keys)
        {
            // A fresh visiting set per root is enough because finished types are cached in the
            // closure and returned before the visiting check.
            BuildAncestors(type, direct, closure, new HashSet<string>());
        }
        return closure;
    }

    /// <summary>
    /// Memoised depth-first walk. Example: if Recipe=HowTo and HowTo=CreativeWork, then
    /// closure[Recipe] = {Recipe, HowTo, CreativeWork} plus CreativeWork's own ancestors.
    /// </summary>
    private static HashSet<string> BuildAncestors(
        string type,
        Dictionary<string, List<string>> direct,
        Dictionary<string, HashSet<string>> closure,
        HashSet<string> visiting)
    {
        if (closure.TryGetValue(type, out var cached))
        {
            return cached;
        }

        // The partial set returned on a cycle is not cached, so a type inside a cycle can get a
        // closure missing some ancestors, depending on which type the walk entered first.
        if (!visiting.Add(type))
        {
            // Defensive guard: a subclass cycle would not exist in schema.org, but never loop forever.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase) { type };
        }

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { type };
        if (direct.TryGetValue(type, out var parents))
        {
            foreach (var parent in parents)
            {
                result.Add(parent);
                foreach (var ancestor in BuildAncestors(parent, direct, closure, visiting))
                {
                    result.Add(ancestor);
                }
            }
        }

        // Removed before caching so sibling branches that reach the same parent through a
        // different path are not mistaken for a cycle.
        visiting.Remove(type);
        closure[type] = result;
        return result;
    }

    private static StreamReader OpenResource(string resourceName)
    {
        var stream = typeof(StructuredDataCheck).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded schema.org resource '{resourceName}' was not found.");
        return new StreamReader(stream);
    }

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        var findings = new List<Finding>();
        // Only exact type attribute matches are selected; script tags with extra parameters in the
        // type value are not inspected.
        var scripts = context.Document.QuerySelectorAll("script[type='application/ld+json']");

        if (scripts.Length == 0)
        {
            findings.Add(new Finding(
                Severity.Info,
                CheckName,
                "No JSON-LD structured data (<script type=\"application/ld+json\">) found",
                detail: null));
            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        for (var i = 0; i < scripts.Length; i++)
        {
            var scriptNumber = i + 1;
            // Each block is parsed and reported on its own, so one broken block does not stop the
            // later ones from being checked; numbering is 1-based to match the messages.
            var json = scripts[i].TextContent?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(json))
            {
                findings.Add(new Finding(
                    Severity.Error,
                    CheckName,
                    $"JSON-LD block #{scriptNumber} is empty",
                    detail: null));
                continue;
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException ex)
            {
                findings.Add(new Finding(
                    Severity.Error,
                    CheckName,
                    $"JSON-LD block #{scriptNumber} is not valid JSON",
                    detail: ex.Message));
                continue;
            }

            // The JsonDocument is disposed only after validation, because every JsonElement passed
            // down reads from its pooled buffer.
            using (document)
            {
                ValidateRoot(document.RootElement, scriptNumber, findings);
            }
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }

    private static void ValidateRoot(JsonElement root, int blockIndex, List<Finding> findings)
    {
        switch (root.ValueKind)
        {
            case JsonValueKind.Object:
                // Only the top-level object or the direct items of a root array get the @context
                // check; @graph members and nested values do not.
                ValidateNode(root, $"block #{blockIndex}", isTopLevel: true, findings);
                break;
            case JsonValueKind.Array:
                var itemIndex = 0;
                foreach (var item in root.EnumerateArray())
                {
                    itemIndex++;
                    ValidateNode(item, $"block #{blockIndex} item #{itemIndex}", isTopLevel: true, findings);
                }
                break;
            default:
                findings.Add(new Finding(
                    Severity.Error,
                    CheckName,
                    $"JSON-LD block #{blockIndex} root must be an object or array",
                    detail: null));
                break;
        }
    }

    private static void ValidateNode(JsonElement node, string location, bool isTopLevel, List<Finding> findings)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            findings.Add(new Finding(
                Severity.Error,
                CheckName,
                $"JSON-LD {location} is not an object",
                detail: null));
            return;
        }

        if (isTopLevel)
        {
            ValidateContext(node, location, findings);
        }

        // @graph entries are full nodes in their own right and are validated individually.
        if (node.TryGetProperty("@graph", out var graph) && graph.ValueKind == JsonValueKind.Array)
        {
            var graphIndex = 0;
            foreach (var item in graph.EnumerateArray())
            {
                graphIndex++;
                ValidateNode(item, $"{location} @graph[{graphIndex}]", isTopLevel: false, findings);
            }
            return;
        }

        if (!node.TryGetProperty("@type", out var typeElement))
        {
            findings.Add(new Finding(
                Severity.Error,
                CheckName,
                $"JSON-LD {location} is missing @type",
                detail: null));
            return;
        }

        var types = ExtractTypes(typeElement);
        if (types.Count == 0)
        {
            findings.Add(new Finding(
                Severity.Error,
                CheckName,
                $"JSON-LD {location} @type is empty",
                detail: null));
            return;
        }

        // A node with several types is checked against each one. An unknown type is reported and
        // its Google rules are skipped, but the node's properties are still range-checked
        // afterwards.
        foreach (var type in types)
        {
            if (!KnownSchemaOrgTypes.Contains(type))
            {
                findings.Add(new Finding(
                    Severity.Error,
                    CheckName,
                    $"JSON-LD {location} @type \"{type}\" is not a recognised schema.org type (schema.org validation)",
                    detail: null));
                continue;
            }

            // The Google rule lookup runs only for exact entries in SchemasByType; subtypes such
            // as a specific LocalBusiness subclass are not matched through inheritance.
            if (SchemasByType.TryGetValue(type, out var schema))
            {
                foreach (var required in schema.Required)
                {
                    if (!HasNonEmptyProperty(node, required))
                    {
                        findings.Add(new Finding(
                            Severity.Error,
                            CheckName,
                            $"JSON-LD {location} ({type}) is missing required property \"{required}\" (Google rich results validation)",
                            detail: null));
                    }
                }

                foreach (var recommended in schema.Recommended)
                {
                    if (!HasNonEmptyProperty(node, recommended))
                    {
                        findings.Add(new Finding(
                            Severity.Warning,
                            CheckName,
                            $"JSON-LD {location} ({type}) is missing recommended property \"{recommended}\" (Google rich results validation)",
                            detail: null));
                    }
                }
            }
        }

        ValidatePropertyRanges(node, location, findings);
    }

    /// <summary>
    /// Validates every property (other than JSON-LD <c>@</c>-keywords) that sits
    /// directly on this node against the schema.org <c>rdfs:range</c> gathered from
    /// https://schema.org/Property and https://schema.org/Class. Unknown property names produce
    /// warnings; known properties whose value type does not match any allowed range produce
    /// errors.
    /// </summary>
    private static void ValidatePropertyRanges(JsonElement node, string location, List<Finding> findings)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in node.EnumerateObject())
        {
            // Skip JSON-LD keywords (@type, @context, @id, @graph, …) and any
            // other "@"-prefixed metadata property.
            if (property.Name.StartsWith('@'))
            {
                continue;
            }

            // Property names are matched case-insensitively, and any prefix or URI form is not
            // stripped, so "schema:name" is reported as unrecognised.
            if (!PropertyRanges.TryGetValue(property.Name, out var allowedRanges))
            {
                findings.Add(new Finding(
                    Severity.Warning,
                    CheckName,
                    $"JSON-LD {location} uses unrecognised schema.org property \"{property.Name}\" (schema.org validation)",
                    detail: null));
                continue;
            }

            ValidatePropertyValue(property.Name, property.Value, allowedRanges, location, findings);
        }
    }

    /// <summary>
    /// Validates a single property value against its allowed schema.org range. Object values
    /// that declare a <c>@type</c> must be assignable to one of the property's ranges; arrays
    /// are validated item by item; scalar values (strings, numbers, booleans) are not checked.
    /// </summary>
    private static void ValidatePropertyValue(
        string propertyName,
        JsonElement value,
        HashSet<string> allowedRanges,
        string location,
        List<Finding> findings)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                if (!value.TryGetProperty("@type", out var nestedType))
                {
                    // No @type on the nested object: nothing to range-check.
                    return;
                }

                var nestedTypes = ExtractTypes(nestedType);
                if (nestedTypes.Count == 0)
                {
                    return;
                }

                // The range error is independent of the recursion below, so a nested object with
                // the wrong type is still searched for deeper violations.
                if (!IsAssignableToAnyRange(nestedTypes, allowedRanges))
                {
                    var actualTypes = string.Join(", ", nestedTypes);
                    var expectedTypes = string.Join(", ", allowedRanges.OrderBy(r => r, StringComparer.Ordinal));
                    findings.Add(new Finding(
                        Severity.Error,
                        CheckName,
                        $"Unexpected type for {propertyName}. Expected types: {expectedTypes}.",
                        detail: $"JSON-LD {location} has type \"{actualTypes}\""));
                }

                // Recurse into nested object properties so deeper rdfs:range violations are caught.
                ValidatePropertyRanges(value, $"{location} {propertyName}", findings);
                // Nested objects are only walked when they declare a @type; untyped nested objects
                // are not checked at all.
                break;

            case JsonValueKind.Array:
                var arrayIndex = 0;
                foreach (var item in value.EnumerateArray())
                {
                    arrayIndex++;
                    // Arrays nested inside arrays recurse with the same ranges, and the location
                    // grows, for example "block #1 author[2]".
                    ValidatePropertyValue(propertyName, item, allowedRanges, $"{location} {propertyName}[{arrayIndex}]", findings);
                }
                break;

                // Scalars (string / number / true / false / null) are left untouched.
        }
    }

    /// <summary>
    /// Returns whether at least one of the supplied <paramref name="valueTypes"/> is assignable
    /// to (i.e. is the same as, or a subclass of, one of) the property's schema.org
    /// <paramref name="allowedRanges"/> via <c>@type</c> inheritance.
    /// Unknown value types fall back to a permissive accept so that unrecognised but otherwise
    /// well-formed business types do not produce false positives.
    /// </summary>
    private static bool IsAssignableToAnyRange(IReadOnlyList<string> valueTypes, HashSet<string> allowedRanges)
    {
        // schema.org's root class accepts every @type, so all well-formed objects pass.
        if (allowedRanges.Contains("Thing"))
        {
            return true;
        }

        // One matching type is enough for multi-typed values, but the first unknown type returns
        // true at once, even if a later known type would fail.
        foreach (var valueType in valueTypes)
        {
            // If the embedded schema.org data does not know the type, accept it permissively to
            // avoid false positives on types outside the checked snapshot.
            if (!TypeAncestors.TryGetValue(valueType, out var ancestors))
            {
                return true;
            }

            foreach (var range in allowedRanges)
            {
                if (ancestors.Contains(range))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static void ValidateContext(JsonElement node, string location, List<Finding> findings)
    {
        if (!node.TryGetProperty("@context", out var contextElement))
        {
            findings.Add(new Finding(
                Severity.Warning,
                CheckName,
                $"JSON-LD {location} is missing @context",
                detail: null));
            return;
        }

        if (!ReferencesSchemaOrg(contextElement))
        {
            findings.Add(new Finding(
                Severity.Warning,
                CheckName,
                $"JSON-LD {location} @context does not reference schema.org",
                detail: null));
        }
    }

    private static bool ReferencesSchemaOrg(JsonElement contextElement)
    {
        switch (contextElement.ValueKind)
        {
            case JsonValueKind.String:
                var value = contextElement.GetString();
                return value is not null && value.Contains("schema.org", StringComparison.OrdinalIgnoreCase);
            case JsonValueKind.Array:
                foreach (var item in contextElement.EnumerateArray())
                {
                    if (ReferencesSchemaOrg(item))
                    {
                        return true;
                    }
                }
                return false;
            case JsonValueKind.Object:
                // Object contexts pass if any mapped value references schema.org; the property
                // names themselves are not examined.
                foreach (var property in contextElement.EnumerateObject())
                {
                    if (ReferencesSchemaOrg(property.Value))
                    {
                        return true;
                    }
                }
                return false;
            default:
                return false;
        }
    }

    private static List<string> ExtractTypes(JsonElement typeElement)
    {
        var types = new List<string>();
        // Any other kind, such as a number or an object, gives an empty list, and the caller
        // reports it as an empty @type.
        switch (typeElement.ValueKind)
        {
            case JsonValueKind.String:
                AddNormalizedType(typeElement.GetString(), types);
                break;
            case JsonValueKind.Array:
                foreach (var item in typeElement.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        AddNormalizedType(item.GetString(), types);
                    }
                }
                break;
        }
        return types;
    }

    private static void AddNormalizedType(string? raw, List<string> output)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        var value = raw.Trim();

        // Strip full URIs such as "https://schema.org/Product" or "http://schema.org/Product"
        var lastSlash = value.LastIndexOf('/');
        if (lastSlash >= 0 && lastSlash < value.Length - 1)
        {
            value = value[(lastSlash + 1)..];
        }

        // Strip a CURIE prefix such as "schema:"
        var colonIndex = value.IndexOf(':');
        if (colonIndex >= 0 && colonIndex < value.Length - 1)
        {
            value = value[(colonIndex + 1)..];
        }

        if (value.Length > 0)
        {
            output.Add(value);
        }
    }

    private static bool HasNonEmptyProperty(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        // Numbers and booleans, including false and 0, count as present; only null, blank strings,
        // empty arrays and empty objects count as missing.
        return property.ValueKind switch
        {
            JsonValueKind.Null => false,
            JsonValueKind.Undefined => false,
            JsonValueKind.String => !string.IsNullOrWhiteSpace(property.GetString()),
            JsonValueKind.Array => property.GetArrayLength() > 0,
            JsonValueKind.Object => property.EnumerateObject().Any(),
            _ => true
        };
    }

    /// <summary>
    /// Required / Recommended property declarations for one schema.org type, taken from
    /// Google's structured data documentation at
    /// https://developers.google.com/search/docs/appearance/structured-data.
    /// </summary>
    private sealed record TypeSchema(string[] Required, string[] Recommended);
}
