/*
 * Turns formula text into a tree once and evaluates it many times against a caller-supplied
 * lookup. The constructor runs Tokenize, then a Parser whose recursive descent (additive over
 * multiplicative over unary over primary) builds Node objects and collects the bracketed names it
 * meets. A ParseException is caught there, so bad syntax does not throw from Parse; it leaves the
 * root null and a message in ParseError. Evaluate either reports that error or walks the tree,
 * where each reference calls the resolver and a failed result is passed upward unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelteRa.Models.Common.Attributes.Computed {
	/// <summary>
	/// Evaluatable safe expression supporting <c>[Attribute]</c> references
	/// and the operators <c>+ - * /</c> with parentheses. Parse once,
	/// evaluate many times against a resolver.
	/// </summary>
	/// <remarks>
	/// Grammar:
	/// <code>
	/// expression := term ( ('+' | '-') term )*
	/// term       := unary ( ('*' | '/') unary )*
	/// unary      := ('-' | '+') unary | primary
	/// primary    := Number | Reference | '(' expression ')'
	/// </code>
	/// Example: <c>([Length] + 7) / [Count] * 1.15</c>.
	/// </remarks>
	public sealed partial class ComputedExpression {
		/* internals */

		private readonly HashSet<string> m_referencedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Null exactly when parsing failed; IsValid and Evaluate both test this.
		/// </summary>
		private readonly Node m_root;

		/* contruction */

		private ComputedExpression(string text) {
			try {
				// Null text gives an empty token list, and ParseExpression rejects that as
				// "expression is empty", so null or whitespace-only text becomes a parse error.
				var tokens = Tokenize(text);
				var parser = new Parser(tokens);
				m_root = parser.ParseExpression();

				// Names are copied only after the whole parse succeeded, so a failed expression
				// reports no referenced attributes.
				foreach (var reference in parser.References) {
					m_referencedAttributes.Add(reference);
				}
			}
			catch (ParseException e) {
				m_root = null;
				// Near is set only by the three-argument ParseException constructor. For example
				// "[A] +" ends with ParsePrimary at the end of input, which has no Near, giving
				// "syntax error: unexpected end of expression".
				ParseError = e.Near != null
					? $"syntax error near '{e.Near}' (position {e.Position})"
					: $"syntax error: {e.Message}";
			}
		}

		/* API */

		/// <summary>
		/// Gets whether the expression parsed successfully.
		/// </summary>
		public bool IsValid => m_root != null;

		/// <summary>
		/// Gets the syntax error, if parsing failed.
		/// </summary>
		public string ParseError {
			get;
		}

		/// <summary>
		/// Gets the names of all attributes referenced by the expression
		/// (e.g. for dependency tracking).
		/// </summary>
		public IReadOnlyCollection<string> ReferencedAttributes => m_referencedAttributes;

		/// <summary>
		/// Parses the given expression text.
		/// </summary>
		/// <param name="text">The expression text.</param>
		/// <returns>The parsed expression; check <see cref="IsValid"/> for syntax errors.</returns>
		public static ComputedExpression Parse(string text) {
			return new ComputedExpression(text);
		}

		/// <summary>
		/// Evaluates the expression, resolving each attribute reference via
		/// <paramref name="resolver"/>. The resolver returns the referenced
		/// attribute's result; anything non-numerical (unknown attribute,
		/// empty value, other datatype) fails the whole expression.
		/// </summary>
		/// <param name="resolver">Resolver for attribute references.</param>
		public ComputedExpressionResult Evaluate(Func<string, ComputedExpressionResult> resolver) {
			if (resolver == null) {
				throw new ArgumentNullException(nameof(resolver));
			}

			// A failed parse yields a ParseError result without calling the resolver.
			return m_root == null
				? ComputedExpressionResult.Error(EComputedErrorKind.ParseError, ParseError ?? "Invalid expression")
				: m_root.Evaluate(resolver);
		}

		/* parsed model */

		private enum ETokenType {
			Number,
			Reference,
			Plus,
			Minus,
			Star,
			Slash,
			LParen,
			RParen
		}

		private readonly struct Token {
			public ETokenType Type {
				get;
			}

			public double Number {
				get;
			}

			public string Reference {
				get;
			}

			public int Position {
				get;
			}

			public Token(ETokenType type, int position) {
				Type = type;
				Number = 0.0;
				Reference = null;
				Position = position;
			}

			public Token(double number, int position) {
				Type = ETokenType.Number;
				Number = number;
				Reference = null;
				Position = position;
			}

			public Token(string reference, int position) {
				Type = ETokenType.Reference;
				Number = 0.0;
				Reference = reference;
				Position = position;
			}

			/// <summary>
			/// Produces the "near" text for error messages; numbers use the invariant culture, so
			/// 2.5 prints with a point.
			/// </summary>
			public string Describe() {
				switch (Type) {
					case ETokenType.Number:
						return Number.ToString(CultureInfo.InvariantCulture);
					case ETokenType.Reference:
						return $"[{Reference}]";
					case ETokenType.Plus:
						return "+";
					case ETokenType.Minus:
						return "-";
					case ETokenType.Star:
						return "*";
					case ETokenType.Slash:
						return "/";
					case ETokenType.LParen:
						return "(";
					case ETokenType.RParen:
						return ")";
					default:
						return "?";
				}
			}
		}

		private sealed class ParseException : Exception {
			public string Near {
				get;
			}

			public int Position {
				get;
			}

			public ParseException(string message) : base(message) {
			}

			public ParseException(string message, string near, int position) : base(message) {
				Near = near;
				Position = position;
			}
		}

		private static List<Token> Tokenize(string text) {
			var tokens = new List<Token>();
			if (text == null) {
				return tokens;
			}

			int i = 0;
			int length = text.Length;
			while (i < length) {
				char c = text[i];

				if (char.IsWhiteSpace(c)) {
					i++;
					continue;
				}

				int position = i + 1; // 1-based for error reporting

				switch (c) {
					case '+':
						tokens.Add(new Token(ETokenType.Plus, position));
						i++;
						continue;
					case '-':
						tokens.Add(new Token(ETokenType.Minus, position));
						i++;
						continue;
					case '*':
						tokens.Add(new Token(ETokenType.Star, position));
						i++;
						continue;
					case '/':
						tokens.Add(new Token(ETokenType.Slash, position));
						i++;
						continue;
					case '(':
						tokens.Add(new Token(ETokenType.LParen, position));
						i++;
						continue;
					case ')':
						tokens.Add(new Token(ETokenType.RParen, position));
						i++;
						continue;
					case '[': {
						// The reference runs to the first ']' after '[' and is trimmed, so "[
						// Length ]" yields "Length" while inner spaces stay.
						var closing = text.IndexOf(']', i + 1);
						if (closing < 0) {
							throw new ParseException("unterminated attribute reference (missing ']')", "[", position);
						}

						var name = text.Substring(i + 1, closing - i - 1).Trim();
						if (name.Length == 0) {
							throw new ParseException("empty attribute reference", "[]", position);
						}

						// With "[a[b]" the name is "a[b", which is rejected here.
						if (name.IndexOf('[') >= 0) {
							throw new ParseException("nested '[' inside an attribute reference is not allowed", "[", position);
						}

						tokens.Add(new Token(name, position));
						// Continues after the ']', which the reference has consumed itself.
						i = closing + 1;
						continue;
					}
					// Any ']' reaching this point has no opening '[' before it.
					case ']':
						throw new ParseException("unexpected ']'", "]", position);
				}

				// Digits and dots are gathered greedily and then checked by double.TryParse. ".5"
				// gives 0.5, "1.2.3" fails as an invalid number, and "1e3" stops after "1" and
				// then fails on 'e'. A sign is never part of the literal; it arrives as a separate
				// unary token.
				if (char.IsDigit(c) || c == '.') {
					int start = i;
					while (i < length && (char.IsDigit(text[i]) || text[i] == '.')) {
						i++;
					}

					var literal = text.Substring(start, i - start);
					if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) {
						throw new ParseException($"invalid number '{literal}'", literal, position);
					}

					tokens.Add(new Token(number, position));
					continue;
				}

				// Letters and any other symbols outside brackets end up here.
				throw new ParseException($"unexpected character '{c}'", c.ToString(), position);
			}

			return tokens;
		}

		private sealed class Parser {
			private readonly List<Token> m_tokens;
			private int m_index;

			/// <summary>
			/// Case-insensitive, so [Length] and [length] are recorded once.
			/// </summary>
			public HashSet<string> References {
				get;
			} = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			public Parser(List<Token> tokens) {
				m_tokens = tokens;
				m_index = 0;
			}

			/// <summary>
			/// The whole token list must be consumed. In "1 2" the parse stops after 1, and the
			/// leftover 2 gives "unexpected trailing input" near '2' at position 3.
			/// </summary>
			public Node ParseExpression() {
				if (m_tokens.Count == 0) {
					throw new ParseException("expression is empty");
				}

				var root = ParseAdditive();
				if (!IsAtEnd()) {
					throw Unexpected("unexpected trailing input");
				}

				return root;
			}

			/// <summary>
			/// Each loop pass wraps the tree built so far as the left operand, so "8 - 3 - 2"
			/// becomes ((8 - 3) - 2).
			/// </summary>
			private Node ParseAdditive() {
				var node = ParseMultiplicative();
				while (Match(ETokenType.Plus, ETokenType.Minus)) {
					var op = Previous().Type;
					var right = ParseMultiplicative();
					node = new BinaryNode(op, node, right);
				}

				return node;
			}

			/// <summary>
			/// Called beneath ParseAdditive, so "1 + 2 * 3" groups the multiplication first.
			/// </summary>
			private Node ParseMultiplicative() {
				var node = ParseUnary();
				while (Match(ETokenType.Star, ETokenType.Slash)) {
					var op = Previous().Type;
					var right = ParseUnary();
					node = new BinaryNode(op, node, right);
				}

				return node;
			}

			/// <summary>
			/// The recursion allows stacked signs: "--3" becomes two nested negations. A sign binds
			/// tighter than '*', so "-2 * 3" is (-2) * 3.
			/// </summary>
			private Node ParseUnary() {
				if (Match(ETokenType.Minus)) {
					return new UnaryNode(true, ParseUnary());
				}

				if (Match(ETokenType.Plus)) {
					return new UnaryNode(false, ParseUnary());
				}

				return ParsePrimary();
			}

			private Node ParsePrimary() {
				if (IsAtEnd()) {
					throw new ParseException("unexpected end of expression");
				}

				var token = m_tokens[m_index];
				switch (token.Type) {
					case ETokenType.Number:
						m_index++;
						return new NumberNode(token.Number);
					case ETokenType.Reference:
						m_index++;
						References.Add(token.Reference);
						return new ReferenceNode(token.Reference);
					// The parentheses restart at the additive level, and the inner tree is
					// returned without an extra node.
					case ETokenType.LParen: {
						m_index++;
						var inner = ParseAdditive();
						Expect(ETokenType.RParen, "expected ')'");
						return inner;
					}
					default:
						// Reached when an operator or ')' stands where an operand is expected, as
						// in "3 * )".
						throw Unexpected("unexpected token");
				}
			}

			/// <summary>
			/// Advances only on a match; callers then read Previous to learn which of the two
			/// operators was taken.
			/// </summary>
			private bool Match(ETokenType type1, ETokenType type2) {
				if (IsAtEnd()) {
					return false;
				}

				var type = m_tokens[m_index].Type;
				if (type == type1 || type == type2) {
					m_index++;
					return true;
				}

				return false;
			}

			private bool Match(ETokenType type) {
				if (IsAtEnd() || m_tokens[m_index].Type != type) {
					return false;
				}

				m_index++;
				return true;
			}

			private void Expect(ETokenType type, string message) {
				if (IsAtEnd()) {
					throw new ParseException($"{message} but reached the end of the expression");
				}

				if (m_tokens[m_index].Type != type) {
					throw Unexpected(message);
				}

				m_index++;
			}

			/// <summary>
			/// At end of input there is no token to quote, so the message carries no Near or
			/// Position.
			/// </summary>
			private ParseException Unexpected(string reason) {
				if (IsAtEnd()) {
					return new ParseException($"{reason} at the end of the expression");
				}

				var token = m_tokens[m_index];
				return new ParseException(reason, token.Describe(), token.Position);
			}

			/// <summary>
			/// Meaningful only right after a successful Match, when the index is at least 1.
			/// </summary>
			private Token Previous() {
				return m_tokens[m_index - 1];
			}

			private bool IsAtEnd() {
				return m_index >= m_tokens.Count;
			}
		}

		/* AST */

		private abstract class Node {
			public abstract ComputedExpressionResult Evaluate(Func<string, ComputedExpressionResult> resolver);
		}

		private sealed class NumberNode : Node {
			private readonly double m_value;

			public NumberNode(double value) {
				m_value = value;
			}

			/// <summary>
			/// The resolver is not consulted for a literal.
			/// </summary>
			public override ComputedExpressionResult Evaluate(Func<string, ComputedExpressionResult> resolver) {
				return ComputedExpressionResult.Success(m_value);
			}
		}

		private sealed class ReferenceNode : Node {
			private readonly string m_name;

			public ReferenceNode(string name) {
				m_name = name;
			}

			public override ComputedExpressionResult Evaluate(Func<string, ComputedExpressionResult> resolver) {
				// Whatever the resolver returns, success or error of any kind, is passed on
				// unchanged.
				return resolver(m_name);
			}
		}

		private sealed class UnaryNode : Node {
			private readonly bool m_negate;
			private readonly Node m_operand;

			public UnaryNode(bool negate, Node operand) {
				m_negate = negate;
				m_operand = operand;
			}

			public override ComputedExpressionResult Evaluate(Func<string, ComputedExpressionResult> resolver) {
				// An error in the operand is returned as it is; unary plus keeps the value and
				// unary minus flips its sign.
				var operand = m_operand.Evaluate(resolver);
				if (!operand.IsSuccess) {
					return operand;
				}

				return ComputedExpressionResult.Success(m_negate ? -operand.Value : operand.Value);
			}
		}

		private sealed partial class BinaryNode : Node {
			/// <summary>
			/// Always Plus, Minus, Star or Slash, since only ParseAdditive and ParseMultiplicative
			/// create BinaryNode and they pass the matched operator.
			/// </summary>
			private readonly ETokenType m_op;
			private readonly Node m_left;
			private readonly Node m_right;

			public BinaryNode(ETokenType op, Node left, Node right) {
				m_op = op;
				m_left = left;
				m_right = right;
			}

		}
	}
}
