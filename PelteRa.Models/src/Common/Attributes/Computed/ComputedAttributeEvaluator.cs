/*
 * Evaluates a computed attribute's expression by parsing it and resolving each referenced name
 * through the supplied source, recursing into referenced attributes that are themselves computed.
 * A list of the names being computed, outermost first, travels down the recursion. A computed
 * reference already in that list ends evaluation with a cycle error that names the whole chain.
 * Plain references yield their numeric value, or an error when they are unknown or not numeric.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace PelteRa.Models.Common.Attributes.Computed
{

  /// <summary>
  /// Evaluates the expression of a computed attribute, resolving references against an <see cref="IComputedValueSource"/>. Referenced attributes that
  /// are themselves computed are evaluated recursively (depth-first), with cycle detection.
  /// </summary>
  public static class ComputedAttributeEvaluator
  {
    public static ComputedExpressionResult Evaluate(string? expression, string? ownerName, IComputedValueSource source)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));

      // Seeding the path with the owner lets a reference back to the owner be reported as a cycle
      // at the first level. With no owner name, a self-reference in A is only caught one level
      // deeper, giving "[A] → [A]".
      var path = new List<string>();
      if (!string.IsNullOrEmpty(ownerName))
        path.Add(ownerName);

      return EvaluateInternal(expression, path, source);
    }

    /// <summary>
    /// Evaluates <paramref name="expression"/>, where <paramref name="path"/> holds the chain of attribute names currently being (transitively) computed,
    /// in order (outermost first).
    /// </summary>
    private static ComputedExpressionResult EvaluateInternal(string? expression, List<string> path, IComputedValueSource source)
    {
      ComputedExpression parsed = ComputedExpression.Parse(expression);
      if (!parsed.IsValid)
        return ComputedExpressionResult.Error(EComputedErrorKind.ParseError, EnsureTrailingPeriod(parsed.ParseError ?? "invalid expression"));

      return parsed.Evaluate(name => ResolveReference(name, path, source));
    }

    private static ComputedExpressionResult ResolveReference(string name, List<string> path, IComputedValueSource source)
    {
      ComputedAttributeInfo? info = source.Find(name);
      if (info == null)
        return ComputedExpressionResult.Error(EComputedErrorKind.UnknownReference, $"unknown attribute '[{name}]'.");

      ComputedAttributeInfo referenced = info.Value;
      if (referenced.IsComputed)
      {
        // Matching ignores case. Example: evaluating A = "[B]+1" with owner "A", where B =
        // "[A]*2", gives path [A], then [A, B], and B's reference to A produces "circular
        // reference [A] → [B] → [A]."
        if (ContainsIgnoreCase(path, name))
        {
          string chain = string.Join(CYCLE_ARROW, path.Concat(new[] { name }).Select(n => $"[{n}]"));
          return ComputedExpressionResult.Error(EComputedErrorKind.Cycle, $"circular reference {chain}.");
        }

        // Each branch gets its own copy, so an expression such as "[B]+[B]" that names the same
        // computed attribute twice is not mistaken for a cycle.
        var nextPath = new List<string>(path) { name };
        return EvaluateInternal(referenced.Expression, nextPath, source);
      }

      if (!referenced.NumericValue.HasValue)
      {
        string description = string.IsNullOrEmpty(referenced.RawText)
          ? $"attribute '[{name}]' is not a number."
          : $"attribute '[{name}]' is not a number ('{referenced.RawText}').";

        return ComputedExpressionResult.Error(EComputedErrorKind.NonNumericOperand, description);
      }

      return ComputedExpressionResult.Success(referenced.NumericValue.Value);
    }

    private static bool ContainsIgnoreCase(List<string> path, string name)
    {
      return path.Any(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
    }

    private static string EnsureTrailingPeriod(string text)
    {
      return text.EndsWith(".", StringComparison.Ordinal) ? text : text + ".";
    }


    private static readonly string CYCLE_ARROW = " → ";
  }

}
