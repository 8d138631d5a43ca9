/*
 * Holds the formula text of a computed attribute together with a validation status for it. Both
 * constructors and every change of Expression reparse the text with ComputedExpression.Parse. A
 * failed parse stores a warning; a successful parse or blank text stores null. The expression
 * round-trips through the optional "expr" XML attribute, and the double values themselves are
 * never rejected.
 */
using System.ComponentModel;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Issues;
using PelteRa.Models.Issues.Implementation;
using Utilities.DotNet.Observables;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation;

/// <summary>Validation metadata for a computed attribute's expression.</summary>
internal sealed class ComputedAttributeDatatypeConfig : AttributeDatatypeConfig<double>, IComputedAttributeDatatypeConfig, IAttributeDatatypeConfig<double>, IAttributeDatatypeConfig, INotifyPropertyChangedEx, INotifyPropertyChanged
{
	private const string EXPRESSION_ATTRNAME = "expr";

	private string m_expression;

	private IIssueInfo? m_expressionValidationStatus;

	public override EAttributeDataType Type => EAttributeDataType.Computed;

	/// <summary>
	/// Only empty text counts as default; whitespace-only text does not, even though it validates
	/// the same as empty.
	/// </summary>
	public override bool HasDefaultValues => Expression == "";

	public string Expression
	{
		get
		{
			return m_expression;
		}
		set
		{
			if (!string.Equals(m_expression, value, StringComparison.Ordinal))
			{
				// Null is stored as an empty string, so Expression never returns null.
				SetProperty(ref m_expression, value ?? string.Empty, "Expression");
				OnPropertyChanged("HasDefaultValues");
				OnExpressionChanged();
			}
		}
	}

	public IIssueInfo? ExpressionValidationStatus
	{
		get
		{
			return m_expressionValidationStatus;
		}
		private set
		{
			if (!object.Equals(m_expressionValidationStatus, value))
			{
				m_expressionValidationStatus = value;
				OnPropertyChanged("ExpressionValidationStatus");
			}
		}
	}

	public override IIssueInfo? ValidateValue(double value)
	{
		return null;
	}

	internal ComputedAttributeDatatypeConfig()
	{
		m_expression = string.Empty;
		ValidateExpression();
	}

	internal ComputedAttributeDatatypeConfig(XElement sourceElement)
	{
		// A missing attribute loads as an empty expression, which matches what SaveTo leaves out.
		m_expression = sourceElement.OptionalAttribute(EXPRESSION_ATTRNAME, (string?)null) ?? string.Empty;
		ValidateExpression();
	}

	internal override void SaveTo(XElement targetElement)
	{
		// An empty expression writes nothing, so a default config adds no attribute.
		if (Expression != "")
		{
			targetElement.SetAttributeValue(EXPRESSION_ATTRNAME, Expression);
		}
	}

	private void ValidateExpression()
	{
		if (string.IsNullOrWhiteSpace(Expression))
		{
			ExpressionValidationStatus = null;
			return;
		}
		ComputedExpression computedExpression = ComputedExpression.Parse(Expression);
		if (!computedExpression.IsValid)
		{
			// For example, an unparsable formula yields a Warning whose message includes the
			// parser's ParseError.
			ExpressionValidationStatus = new IssueInfo(EIssueSeverity.Warning, I18N.LibraryLocalizer.Localize($"The expression is not valid ({computedExpression.ParseError})"));
		}
		else
		{
			ExpressionValidationStatus = null;
		}
	}

	private void OnExpressionChanged()
	{
		ValidateExpression();
	}
}
