namespace PelteRa.Models.Common.Attributes.Computed {
	/// <summary>
	/// Result of evaluating an expression or resolving an attribute
	/// reference. Either a numeric value or an error with an optional
	/// kind (<see cref="EComputedErrorKind.None"/> means "no error").
	/// </summary>
	public readonly struct ComputedExpressionResult {
		/// <summary>
		/// Gets whether the result is a numeric value.
		/// </summary>
		public bool IsSuccess {
			get;
		}

		/// <summary>
		/// Gets the numeric value (only valid if <see cref="IsSuccess"/>).
		/// </summary>
		public double Value {
			get;
		}

		/// <summary>
		/// Gets the kind of the error (<see cref="EComputedErrorKind.None"/>
		/// if <see cref="IsSuccess"/>).
		/// </summary>
		public EComputedErrorKind ErrorKind {
			get;
		}

		/// <summary>
		/// Gets the optional human-readable error message.
		/// </summary>
		public string ErrorMessage {
			get;
		}

		/// <summary>
		/// Creates a successful result with the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		public static ComputedExpressionResult Success(double value) {
			// Success always carries EComputedErrorKind.None and no message.
			return new ComputedExpressionResult(true, value, EComputedErrorKind.None, null);
		}

		/// <summary>
		/// Creates a failed result.
		/// </summary>
		/// <param name="kind">The kind of the error.</param>
		/// <param name="message">The optional error message.</param>
		public static ComputedExpressionResult Error(EComputedErrorKind kind, string message) {
			// Value is 0.0 on failure and must not be read unless IsSuccess is true.
			return new ComputedExpressionResult(false, 0.0, kind, message);
		}

		private ComputedExpressionResult(bool isSuccess, double value, EComputedErrorKind errorKind, string errorMessage) {
			IsSuccess = isSuccess;
			Value = value;
			ErrorKind = errorKind;
			ErrorMessage = errorMessage;
		}
	}
}
