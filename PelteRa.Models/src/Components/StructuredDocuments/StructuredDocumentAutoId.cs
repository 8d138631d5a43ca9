using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Components.StructuredDocuments;

/// <summary>
/// Assigns auto-generated identifiers and applies import-time (back-fill / validate) auto-ID
/// maintenance to a <see cref="IStructuredDocument"/>.
/// </summary>
public static class StructuredDocumentAutoId
{
    /// <summary>
    /// Assigns a freshly generated ID to every attribute value on <paramref name="item"/> whose
    /// definition has <see cref="IAttributeDefinition.AutoId"/> configured, scoped according to
    /// the definition's <see cref="AutoIdConfiguration.Scope"/>.
    /// </summary>
    /// <param name="item">The item whose attribute values are processed.</param>
    /// <param name="document">The structured document allocating the new identifier.</param>
    /// <param name="overwrite">
    /// When <see langword="false"/> (default), only empty attribute values are filled — re-parsing
    /// preserved content keeps its existing identifiers. When <see langword="true"/>, every
    /// matching attribute value is regenerated regardless of its current content.
    /// </param>
    /// <param name="pendingItems">
    /// Items created during the current batch but not yet inserted into <paramref name="document"/>;
    /// they participate in the scan for the highest existing number.
    /// </param>
    public static void AssignAutoIds(IStructuredDocumentItem item, IStructuredDocument document, bool overwrite = false, IReadOnlyList<IStructuredDocumentItem>? pendingItems = null)
    {
        foreach (IAttributeValue attributeValue in item.AttributeValues)
        {
            IAttributeDefinition definition = attributeValue.Definition;

            AutoIdConfiguration? autoId = definition.AutoId;
            if (autoId is null)
            {
                continue;
            }

            if (attributeValue is IPlainTextAttributeValue plainText)
            {
                if (overwrite || plainText.Value.Length == 0)
                {
                    // With overwrite set, even a non-empty value is replaced. The old value is not
                    // excluded from later scans of other items.
                    plainText.Value = GenerateNextId(document, item, definition, autoId, pendingItems);
                }
            }
            else if (attributeValue is IRichTextAttributeValue richText)
            {
                // Rich text counts as blank when its plain text is empty. Any formatting of such a
                // value is discarded.
                if (overwrite || RichTextPlainText.GetText(richText.Value).Length == 0)
                {
                    // The whole value is replaced by one section holding one paragraph with a
                    // single run of the identifier.
                    RichTextSection section = new();
                    RichTextParagraph paragraph = new();
                    paragraph.Contents.Add(new RichTextRun(GenerateNextId(document, item, definition, autoId, pendingItems)));
                    section.Blocks.Add(paragraph);
                    richText.Value = section;
                }
            }
        }
    }

    /// <summary>
    /// Produces the next identifier for <paramref name="autoId"/> on <paramref name="document"/>,
    /// scoped according to the declared <see cref="AutoIdConfiguration.Scope"/>, and formatted
    /// with the declared pattern.
    /// </summary>
    /// <param name="document">The document being scanned for the highest existing number.</param>
    /// <param name="newItem">The item the value is being allocated for; excluded from the scan.</param>
    /// <param name="definition">The attribute definition driving the allocation.</param>
    /// <param name="autoId">The auto-ID configuration carrying the pattern and scope.</param>
    /// <param name="pendingItems">
    /// Items created during the current batch but not yet inserted into <paramref name="document"/>
    /// (e.g. children constructed while parsing a document). They participate in the scan so that
    /// successive allocations in the same batch produce unique numbers.
    /// </param>
    public static string GenerateNextId(IStructuredDocument document, IStructuredDocumentItem newItem, IAttributeDefinition definition, AutoIdConfiguration autoId, IReadOnlyList<IStructuredDocumentItem>? pendingItems = null)
    {
        int highest = 0;

        IEnumerable<IStructuredDocumentItem> scan = document.Items;
        if (pendingItems is not null)
        {
            scan = scan.Concat(pendingItems);
        }

        foreach (IStructuredDocumentItem item in scan)
        {
            // The item being filled is skipped so that its own current value, which may be
            // overwritten, never raises the number it receives. This matters because the item can
            // also appear in pendingItems.
            if (ReferenceEquals(item, newItem))
            {
                continue;
            }

            IAttributeValue? existing = item.AttributeValues.FirstOrDefault(av => av.Name == definition.Name);
            // In document scope, any item's value with the same attribute name counts, even if it
            // has a different definition. In item-type scope, only values that share this exact
            // definition instance count.
            if (autoId.Scope == EAutoIdScope.ItemType)
            {
                if (!ReferenceEquals(existing?.Definition, definition))
                {
                    continue;
                }
            }

            // A missing value or an unsupported value type gives null. TryMatch then receives
            // null, so that item adds nothing to the highest number.
            string? text = existing switch
            {
                IPlainTextAttributeValue plain => plain.Value,
                IRichTextAttributeValue rich => RichTextPlainText.GetText(rich.Value),
                _ => null,
            };

            // Only values that match this configuration's pattern raise the highest number. Custom
            // or foreign text is ignored, so if nothing matches, the first number issued is 1.
            if (autoId.TryMatch(text?.Trim(), out int number) && number > highest)
            {
                highest = number;
            }
        }

        // Nothing is reserved. Every call rescans, so two allocations in one batch stay unique
        // only if the first result is already in the document or in pendingItems.
        return autoId.Format(highest + 1);
    }

    /// <summary>
    /// Scoping identity used while scanning a document for auto-ID values.
    /// </summary>
    /// <param name="Name">The attribute definition name; part of every scope key.</param>
    /// <param name="Pattern">The auto-ID pattern; part of every scope key.</param>
    /// <param name="TypeContext">
    /// The attribute definition instance for <see cref="EAutoIdScope.ItemType"/> scopes,
    /// otherwise <see langword="null"/> (document scope).
    /// </param>
    private readonly record struct ScopeKey(
        string Name,
        string Pattern,
        object? TypeContext);

    /// <summary>
    /// Back-fills missing or blank auto-ID values and validates duplicates across the given document.
    /// </summary>
    /// <remarks>
    /// Every attribute value whose definition declares <see cref="IAttributeDefinition.AutoId"/> is
    /// collected into scopes (see <see cref="ScopeKey"/>). Within a scope, blank values are filled
    /// with the next number in the configured pattern; non-blank values that do not match the pattern
    /// (custom numbering) are left unchanged. Duplicate values are reported; the caller decides
    /// whether to proceed.
    /// </remarks>
    /// <param name="document">The document to process.</param>
    /// <param name="definitionFilter">
    /// When set, only scopes of this attribute definition instance are processed. Intended for
    /// editing a single attribute definition independently of the other document definitions.
    /// </param>
    public static AutoIdBackfillResult BackfillAndValidate(IStructuredDocument document, IAttributeDefinition? definitionFilter = null)
    {
        Dictionary<ScopeKey, List<ScopedValue>> scopes = CollectScopes(document, definitionFilter);
        // With no auto-ID values in scope, the shared Empty instance is returned.
        if (scopes.Count == 0)
        {
            return AutoIdBackfillResult.Empty;
        }

        List<AutoIdFill> fills = [];
        List<AutoIdDuplicate> duplicates = [];

        foreach (List<ScopedValue> scope in scopes.Values)
        {
            // Duplicates are counted before back-filling, so freshly generated values are never
            // reported. Each generated number is above every matched number, so it cannot collide
            // with one.
            CheckDuplicates(scope, duplicates);
            Backfill(scope, fills);
        }

        // Results with nothing to report also reuse Empty, so callers only receive a new result
        // when it holds fills or duplicates.
        if (fills.Count == 0 && duplicates.Count == 0)
        {
            return AutoIdBackfillResult.Empty;
        }

        return new AutoIdBackfillResult(fills, duplicates);
    }

    /// <summary>
    /// Reverts the given back-fill fills; restoring previous rich text where the auto-ID was
    /// appended, and clearing plain-text values that were empty before the fill.
    /// </summary>
    /// <param name="fills">The fills previously applied by <see cref="BackfillAndValidate"/>.</param>
    public static void RevertFills(IReadOnlyList<AutoIdFill> fills)
    {
        foreach (AutoIdFill fill in fills)
        {
            switch (fill.Value)
            {
                case IPlainTextAttributeValue plain:
                    // A plain-text value always reverts to an empty string, whatever blank text it
                    // held before.
                    plain.Value = string.Empty;
                    break;
                case IRichTextAttributeValue rich:
                    // A fill without previous rich text restores an empty section.
                    rich.Value = fill.PreviousRichText ?? new RichTextSection();
                    break;
            }
        }
    }

    private static Dictionary<ScopeKey, List<ScopedValue>> CollectScopes(IStructuredDocument document, IAttributeDefinition? definitionFilter)
    {
        Dictionary<ScopeKey, List<ScopedValue>> scopes = new();

        foreach (IStructuredDocumentItem item in document.Items)
        {
            foreach (IAttributeValue attributeValue in item.AttributeValues)
            {
                IAttributeDefinition definition = attributeValue.Definition;
                AutoIdConfiguration? autoId = definition.AutoId;
                if (autoId is null)
                {
                    continue;
                }

                // The filter compares definition instances, not names. In document scope, other
                // definitions with the same name are therefore left out of both numbering and
                // duplicate checks.
                if (definitionFilter is not null && !ReferenceEquals(definition, definitionFilter))
                {
                    continue;
                }

                string? text = attributeValue switch
                {
                    IPlainTextAttributeValue plain => plain.Value,
                    IRichTextAttributeValue rich => RichTextPlainText.GetText(rich.Value),
                    _ => null,
                };

                // Values that are neither plain nor rich text are skipped entirely. They are never
                // filled or checked for duplicates.
                if (text is null)
                {
                    continue;
                }

                // Document scope merges every definition that shares a name and pattern into one
                // numbering. Item-type scope keys on the definition instance, so equal names on
                // different types number independently.
                ScopeKey key = autoId.Scope switch
                {
                    EAutoIdScope.Document => new ScopeKey(definition.Name, autoId.Pattern, null),
                    _ => new ScopeKey(definition.Name, autoId.Pattern, definition),
                };

                if (!scopes.TryGetValue(key, out List<ScopedValue>? scope))
                {
                    scope = [];
                    scopes.Add(key, scope);
                }

                // The text is trimmed, so a value holding only whitespace counts as blank and will
                // be back-filled.
                scope.Add(new ScopedValue(attributeValue, definition, autoId, text.Trim()));
            }
        }

        return scopes;
    }

    private static void CheckDuplicates(List<ScopedValue> scope, List<AutoIdDuplicate> duplicates)
    {
        Dictionary<string, (string DisplayText, IAttributeDefinition Definition, int Count)> counts = new();

        foreach (ScopedValue value in scope)
        {
            if (value.Text.Length == 0)
            {
                continue;
            }
            // Normalize any value that parses into the configured numbering to one canonical form.
            // Foreign values can never collide with a generated number and stay distinct.
            string key = value.AutoId.TryMatch(value.Text, out int number) ? "#" + number.ToString(CultureInfo.InvariantCulture) : "=" + value.Text.ToUpperInvariant();
            // The first text seen in the scope is the one kept for display. Later occurrences only
            // raise the count.
            if (counts.TryGetValue(key, out (string DisplayText, IAttributeDefinition Definition, int Count) existing))
            {
                counts[key] = (existing.DisplayText, existing.Definition, existing.Count + 1);
            }
            else
            {
                counts.Add(key, (value.Text, value.Definition, 1));
            }
        }

        foreach ((string DisplayText, IAttributeDefinition Definition, int Count) entry in counts.Values)
        {
            if (entry.Count > 1)
            {
                duplicates.Add(new AutoIdDuplicate(entry.Definition, entry.DisplayText, entry.Count));
            }
        }
    }

    private static void Backfill(List<ScopedValue> scope, List<AutoIdFill> fills)
    {
        int highest = 0;
        foreach (ScopedValue value in scope)
        {
            // The highest number is taken from all values in the scope before any fill is made, so
            // fills continue after existing numbers rather than reusing gaps.
            if (value.AutoId.TryMatch(value.Text, out int number) && number > highest)
            {
                highest = number;
            }
        }

        foreach (ScopedValue value in scope)
        {
            if (value.Text.Length > 0)
            {
                continue;
            }

            // The number is pre-incremented, so blanks are numbered after the scope's highest
            // number, in scan order. For example, if the highest is 3 and there are two blanks,
            // they get 4 and 5.
            string next = value.AutoId.Format(++highest);

            switch (value.Value)
            {
                case IPlainTextAttributeValue plain:
                    // The fill is recorded before the value changes. A plain value was blank here,
                    // so nothing is kept and reverting sets it to an empty string.
                    fills.Add(new AutoIdFill(plain, null));
                    plain.Value = next;
                    break;
                case IRichTextAttributeValue rich:
                    // The previous section instance is kept by reference and assigned back on
                    // revert.
                    fills.Add(new AutoIdFill(rich, rich.Value));
                    RichTextSection section = new();
                    RichTextParagraph paragraph = new();
                    paragraph.Contents.Add(new RichTextRun(next));
                    section.Blocks.Add(paragraph);
                    rich.Value = section;
                    break;
            }
        }
    }

    private readonly record struct ScopedValue(
        IAttributeValue Value,
        IAttributeDefinition Definition,
        AutoIdConfiguration AutoId,
        string Text);
}

/// <summary>
/// A back-filled attribute value, retaining the previous rich text so the fill can be reverted.
/// </summary>
/// <param name="Value">The attribute value that was filled.</param>
/// <param name="PreviousRichText">
/// The rich text as it was before the fill for <see cref="IRichTextAttributeValue"/>; <see langword="null"/>
/// for plain text values.
/// </param>
public sealed record AutoIdFill(IAttributeValue Value, RichTextSection? PreviousRichText);

/// <summary>
/// The outcome of <see cref="StructuredDocumentAutoId.BackfillAndValidate"/>.
/// </summary>
/// <param name="Fills">The values that were back-filled with a generated auto-ID.</param>
/// <param name="Duplicates">The definitions whose values contain duplicates.</param>
public sealed record AutoIdBackfillResult(
    IReadOnlyList<AutoIdFill> Fills,
    IReadOnlyList<AutoIdDuplicate> Duplicates)
{
    /// <summary>
    /// An empty result; nothing was filled and no duplicates were found.
    /// </summary>
    public static readonly AutoIdBackfillResult Empty = new([], []);

    /// <summary>Whether any attribute values were back-filled.</summary>
    public bool HasFills => Fills.Count > 0;

    /// <summary>Whether any duplicated values were found.</summary>
    public bool HasDuplicates => Duplicates.Count > 0;
}
