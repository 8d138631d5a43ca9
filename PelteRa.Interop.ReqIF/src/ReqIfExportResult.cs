/*
 * Pairs a ReqIF document, which starts empty, with an appendable list of text notes.
 */
using System.Collections.Generic;

namespace PelteRa.Interop.ReqIF;

public sealed class ReqIfExportResult
{
    public ReqIfDocument ReqIf { get; init; } = new();
    public List<string> Notes { get; } = new();
}
