using System;
using System.Collections.Generic;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Internals;


namespace PelteRa.Export
{
    public static partial class MigraDocUtilities
    {
        #region MigraDoc Find Extensions

        // The values that hold a document object's content: a document's sections, a section's
        // headers, footers and elements, the elements of paragraphs, cells, text frames and
        // formatted text, a table's rows and a row's cells.
        private static readonly String[] s_contentValueNames = ["Sections", "Headers", "Footers", "Primary", "FirstPage", "EvenPage", "Elements", "Rows", "Cells"];

        /// <summary>
        /// Depth-first search of the object and its content, returning the first match. A
        /// collection passes maxDepth on unchanged, every other object uses up one level;
        /// depthPredicate, when given, decides whether an object's content is searched.
        /// </summary>
        public static T Find<T>(this DocumentObject containerObject, Func<T, Boolean> matchPredicate,
                                Int32 maxDepth = Int32.MaxValue, Func<DocumentObject, Boolean> depthPredicate = null)
                                where T : DocumentObject
        {
            if (containerObject is DocumentObjectCollection collection)
            {
                return collection.Find(matchPredicate, maxDepth, depthPredicate);
            }

            if (containerObject is T candidate && matchPredicate(candidate))
            {
                return candidate;
            }

            foreach (DocumentObject content in Content(containerObject, maxDepth, depthPredicate))
            {
                T match = content.Find(matchPredicate, maxDepth - 1, depthPredicate);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends every match in the object and its content to output, in the order Find
        /// searches.
        /// </summary>
        public static void FindAll<T>(this DocumentObject containerObject, Func<T, Boolean> matchPredicate, List<T> output,
                                      Int32 maxDepth = Int32.MaxValue, Func<DocumentObject, Boolean> depthPredicate = null)
                                      where T : DocumentObject
        {
            if (containerObject is DocumentObjectCollection collection)
            {
                collection.FindAll(matchPredicate, output, maxDepth, depthPredicate);
                return;
            }

            if (containerObject is T candidate && matchPredicate(candidate))
            {
                output.Add(candidate);
            }

            foreach (DocumentObject content in Content(containerObject, maxDepth, depthPredicate))
            {
                content.FindAll(matchPredicate, output, maxDepth - 1, depthPredicate);
            }
        }

        private static IEnumerable<DocumentObject> Content(DocumentObject containerObject, Int32 maxDepth, Func<DocumentObject, Boolean> depthPredicate)
        {
            if (maxDepth <= 0 || (depthPredicate != null && !depthPredicate(containerObject)))
            {
                yield break;
            }

            foreach (String name in s_contentValueNames)
            {
                // Read with GetNull, so content that was never set is skipped rather than created.
                if (containerObject.HasValue(name) && containerObject.GetValue(name, GV.GetNull) is DocumentObject content)
                {
                    yield return content;
                }
            }
        }

        #endregion // MigraDoc Find Extensions
    }
}
