/*
 * Carries an item type name, attribute name, sibling values and prefix as one immutable value.
 */
using System.Collections.Generic;

namespace PelteRa.ViewModels.Services.Documents;

public sealed record InlineCompletionContext(
    string ItemTypeName,
    string AttributeName,
    IReadOnlyList<string> SiblingValues,
    string Prefix);
