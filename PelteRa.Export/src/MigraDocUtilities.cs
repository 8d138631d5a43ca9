/*
 * Extension methods that search a MigraDoc object tree for objects of a given type that match a
 * predicate, plus a small value type that describes a paragraph's list-item status. The collection
 * overloads visit each non-null child in order and pass the same depth limit and depth predicate
 * to the per-object Find and FindAll overloads. The Text helpers match Text content either exactly
 * or by substring, with no depth limit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.IO;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.Collections;


namespace PelteRa.Export
{
    /// <summary>
    /// Records whether a paragraph is a list item, which list type it belongs to and whether it
    /// starts that list. The properties are get-only, so they are fixed when the struct is built.
    /// </summary>
    public readonly struct ListItemParagraphInfo
    {
        public Boolean            IsListItem  { get; }
        public ERichTextListType  ListType    { get; }
        public Boolean            IsFirstItem { get; }

        public ListItemParagraphInfo(Boolean            isListItem, 
                                     ERichTextListType  listType, 
                                     Boolean            isFirstItem)
        {
            this.IsListItem  = isListItem;
            this.ListType    = listType;
            this.IsFirstItem = isFirstItem;
        }
    }

    public static partial class MigraDocUtilities
    {
        #region MigraDoc Find Extensions

        /// <summary>
        /// Returns the first match in collection order, searching each child's whole subtree before
        /// moving on to the next child. Null entries are skipped, and null is returned when the
        /// collection is empty or nothing matches.
        /// </summary>
        public static T Find<T>(this DocumentObjectCollection collection, Func<T, Boolean> matchPredicate, 
                                Int32 maxDepth = Int32.MaxValue, Func<DocumentObject, Boolean> depthPredicate = null)
                                where T : DocumentObject
        {
            foreach (DocumentObject docObj in collection)
            {
                if (docObj != null)
                {
                    T match = docObj.Find(matchPredicate, maxDepth, depthPredicate);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            return null;
        }

        public static List<T> FindAll<T>(this DocumentObject containerObject, Func<T, Boolean> matchPredicate, 
                                         Int32 maxDepth = Int32.MaxValue, Func<DocumentObject, Boolean> depthPredicate = null)
                                         where T : DocumentObject
        {
            var results = new List<T>();
            // Fills a new list through the output-list overload on DocumentObject, so results keep
            // the order in which the search visits them.
            containerObject.FindAll(matchPredicate, results, maxDepth, depthPredicate);
            return results;
        }

        /// <summary>
        /// Appends to the caller's list rather than returning a new one, so several searches can
        /// share one output while existing entries are kept.
        /// </summary>
        public static void FindAll<T>(this DocumentObjectCollection collection, Func<T, Boolean> matchPredicate, List<T> output, 
                                      Int32 maxDepth = Int32.MaxValue, Func<DocumentObject, Boolean> depthPredicate = null)
                                      where T : DocumentObject
        {
            foreach (DocumentObject docObj in collection)
            {
                if (docObj != null)
                {
                    docObj.FindAll(matchPredicate, output, maxDepth, depthPredicate);
                }
            }
        }

        public static Text FindText(this DocumentObject containerObject, String value)
        {
            return containerObject.Find<Text>(text => text.Content == value, Int32.MaxValue);
        }

        public static Text FindTextContaining(this DocumentObject containerObject, String value)
        {
            // An empty value matches the first Text found, because every string contains the empty
            // string.
            return containerObject.Find<Text>(text => text.Content.Contains(value), Int32.MaxValue);
        }

        public static List<Text> FindAllText(this DocumentObject containerObject, String value)
        {
            return containerObject.FindAll<Text>(text => text.Content == value, Int32.MaxValue);
        }

        public static List<Text> FindAllTextContaining(this DocumentObject containerObject, String value)
        {
            return containerObject.FindAll<Text>(text => text.Content.Contains(value), Int32.MaxValue);
        }

        #endregion // MigraDoc Find Extensions
    }
}
