/*
 * Supplies the built-in "Blank Requirements Document" template. It is tagged with the BuiltIn
 * origin, takes its configuration from StructuredDocumentHelper's base configuration, and seeds
 * each new document with that helper's default contents.
 */
using PelteRa.Models.Components.StructuredDocuments.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Components.StructuredDocuments.Templates.Implementation
{
	internal sealed class BuiltInStructuredDocumentTemplate : StructuredDocumentTemplateBase
	{
		internal BuiltInStructuredDocumentTemplate()
			: base("Blank Requirements Document", "The standard requirements table: ID, Contents, Type, FuSa and Cyber flags.",
				EStructuredDocumentTemplateOrigin.BuiltIn)
		{
		}

		internal override StructuredDocumentConfig LoadConfig()
		{
			return StructuredDocumentHelper.LoadBaseStructuredDocumentConfig();
		}

		internal override void AddSeedItems(StructuredDocument document)
		{
			StructuredDocumentHelper.CreateDefaultStructuredDocumentContents(document);
		}
	}
}
