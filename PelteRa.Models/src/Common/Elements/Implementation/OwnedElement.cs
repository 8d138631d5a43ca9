/*
 * Base for elements that live inside a document: it stores the owning document after the base
 * constructor runs and reports it as the parent for nested identification.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Documents.Implementation;
using PelteRa.Models.Common.Identification;

namespace PelteRa.Models.Common.Elements.Implementation
{
    /// <summary>
    /// Encapsulates and dedicates the code to deal with the IDocument domain entity.
    /// </summary>
    internal abstract class OwnedElement<TType, TDocument>
        : Element<TType>
        , INestedIdentifiable
        where TType : IElementType
        where TDocument : IDocument
    {
        protected OwnedElement(TType type, bool initializeAttributes, TDocument document) : base(type, initializeAttributes)
        {
            Document = document;
        }

        protected OwnedElement(Element<TType> other, TDocument document) : base(other)
        {
            Document = document;
        }

        protected OwnedElement(XElement sourceXElement, TType type, TDocument document) : base(sourceXElement, type)
        {
            Document = document;
        }

        protected TDocument Document { get; }

        /// <summary>
        /// The owning document is the parent for nested identifiers.
        /// </summary>
        public IIdentifiable IdContext => Document;
    }
}
