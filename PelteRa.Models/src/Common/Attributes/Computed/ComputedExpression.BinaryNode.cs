/*
 * Evaluates a binary arithmetic node by evaluating both operands with the same resolver and
 * combining their values by the node's operator, reporting failed operands and division by zero as
 * error results rather than exceptions.
 */
using System;

namespace PelteRa.Models.Common.Attributes.Computed {
	public sealed partial class ComputedExpression {
		private sealed partial class BinaryNode {
			public override ComputedExpressionResult Evaluate(Func<string, ComputedExpressionResult> resolver) {
				// The left operand is evaluated first; the first failing operand's error propagates
				// as is.
				var left = m_left.Evaluate(resolver);
				if (!left.IsSuccess) {
					return left;
				}

				var right = m_right.Evaluate(resolver);
				if (!right.IsSuccess) {
					return right;
				}

				switch (m_op) {
					case ETokenType.Plus:
						return ComputedExpressionResult.Success(left.Value + right.Value);
					case ETokenType.Minus:
						return ComputedExpressionResult.Success(left.Value - right.Value);
					case ETokenType.Star:
						return ComputedExpressionResult.Success(left.Value * right.Value);
					case ETokenType.Slash:
						// A zero divisor, such as 4 / 0, gives a DivisionByZero error instead of
						// an infinite or NaN value; -0.0 also compares equal here.
						if (right.Value == 0.0) {
							return ComputedExpressionResult.Error(EComputedErrorKind.DivisionByZero, "division by zero.");
						}

						return ComputedExpressionResult.Success(left.Value / right.Value);
					default:
						// Only the four operators are handled; any other token type throws instead
						// of returning an error result.
						throw new InvalidOperationException($"Unsupported operator '{m_op}'");
				}
			}
		}
	}
}
