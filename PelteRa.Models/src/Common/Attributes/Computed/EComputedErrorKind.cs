namespace PelteRa.Models.Common.Attributes.Computed {
	/// <summary>
	/// Classification of computed-attribute evaluation problems, shared by
	/// <see cref="ComputedExpressionResult"/> (per-expression results) and
	/// <see cref="ComputedAttributeInfoState.Invalid"/> (per-attribute state).
	/// </summary>
	public enum EComputedErrorKind {
		/// <summary>
		/// No error (e.g. a successful result).
		/// </summary>
		None,
		/// <summary>
		/// The expression is syntactically invalid.
		/// </summary>
		ParseError,
		/// <summary>
		/// A referenced attribute does not exist.
		/// </summary>
		UnknownReference,
		/// <summary>
		/// A referenced attribute's value is no numeric operand (no number,
		/// or a non-numeric datatype).
		/// </summary>
		NonNumericOperand,
		/// <summary>
		/// Division by zero during evaluation.
		/// </summary>
		DivisionByZero,
		/// <summary>
		/// A cyclic dependency between computed attributes.
		/// </summary>
		Cycle
	}
}
