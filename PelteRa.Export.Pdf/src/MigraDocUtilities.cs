/*
 * Extension methods search a MigraDoc object tree for objects of a given type that match a
 * predicate, passing an optional depth limit and depth predicate along unchanged.
 */
using MigraDocCore.DocumentObjectModel;

namespace PelteRa.Export.Pdf;

public static partial class MigraDocUtilities
{
   /// <summary>
   /// Returns the first non-null result in collection order; an empty collection or no match gives
   /// null.
   /// </summary>
   public static T? Find<T>(this DocumentObjectCollection collection, Func<T, bool> matchPredicate, int maxDepth = int.MaxValue, Func<DocumentObject, bool>? depthPredicate = null)
      where T : DocumentObject
   {
      foreach (DocumentObject documentObject in collection)
      {
         // The null-conditional turns a null entry into no match instead of an exception.
         T? result = documentObject?.Find(matchPredicate, maxDepth, depthPredicate);

         if (result is not null)
            return result;
      }

      return null;
   }

   /// <summary>
   /// Allocates a new list for each call and fills it through the output-list overload.
   /// </summary>
   public static List<T> FindAll<T>(this DocumentObject containerObject, Func<T, bool> matchPredicate, int maxDepth = int.MaxValue, Func<DocumentObject, bool>? depthPredicate = null)
      where T : DocumentObject
   {
      List<T> result = new();

      containerObject.FindAll(matchPredicate, result, maxDepth, depthPredicate);

      return result;
   }

   /// <summary>
   /// Appends to the caller's list, so calls over several collections accumulate into one result.
   /// </summary>
   public static void FindAll<T>(this DocumentObjectCollection collection, Func<T, bool> matchPredicate, List<T> output, int maxDepth = int.MaxValue, Func<DocumentObject, bool>? depthPredicate = null)
      where T : DocumentObject
   {
      foreach (DocumentObject documentObject in collection)
      {
         if (documentObject is null) continue;

         documentObject.FindAll(matchPredicate, output, maxDepth, depthPredicate);
      }
   }

   /// <summary>
   /// Exact ordinal equality: "Total" matches only "Total", not "total" or "Grand Total".
   /// </summary>
   public static Text? FindText(this DocumentObject containerObject, string value) => containerObject.Find<Text>(text => text.Content == value);

   /// <summary>
   /// Case-sensitive substring match: "Total" matches a Text whose Content is "Grand Total: 5".
   /// </summary>
   public static Text? FindTextContaining(this DocumentObject containerObject, string value) => containerObject.Find<Text>(text => text.Content.Contains(value));

   public static List<Text> FindAllText(this DocumentObject containerObject, string value) => containerObject.FindAll<Text>(text => text.Content == value);

   public static List<Text> FindAllTextContaining(this DocumentObject containerObject, string value) => containerObject.FindAll<Text>(text => text.Content.Contains(value));
}
