/*
 * Edits the expression of a computed attribute's datatype config and turns the config's expression
 * validation status into a document error. The setter and the config's PropertyChanged event both
 * lead to UpdateExpressionValidation, and each error entry carries BringExpressionIntoView so it
 * can navigate back to the field. The undo/redo generator built in the constructor is paired with
 * the explicit indexer, whose setter also scrolls to and focuses the field.
 */
using System.ComponentModel;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.Common;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.ViewModels.Common.Errors;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;

public sealed class ComputedAttributeDatatypeVM : AttributeDatatypeVM, IUndoRedoManagedObject
{
	private readonly ManagedObjectActionGenerator m_actionGeneratorExpression;

	public string Expression
	{
		get
		{
			return ModelConfig.Expression;
		}
		set
		{
			if (ModelConfig.Expression == value)
			{
				return;
			}

			// A null value is stored as an empty string, so the config never holds null; setting
			// null when the expression is already empty still passes the check above and runs
			// validation again.
			ModelConfig.Expression = value ?? string.Empty;

			UpdateExpressionValidation();
			OnPropertyChanged(nameof(Expression));
		}
	}

	object? IUndoRedoManagedObject.this[string propertyName]
	{
		get
		{
			return Expression;
		}
		set
		{
			Expression = (string)value!;
			BringExpressionIntoView();
		}
	}

	public DelegateTrigger ExpressionSetFocus { get; } = new DelegateTrigger();

	internal ComputedAttributeDatatypeVM(IAttributeDatatype model) : base(model)
	{
		m_actionGeneratorExpression = new ManagedObjectActionGenerator(this, nameof(Expression), _ => $"Edit attribute '{Name}' expression");

		ModelConfig.PropertyChanged += OnModelConfigPropertyChangedEvent;
	}

	protected override void Dispose(bool disposing)
	{
		// The config event is unsubscribed whether or not disposing is true, while the action
		// generator is released only on the disposing path.
		if (Model is not null)
		{
			ModelConfig.PropertyChanged -= OnModelConfigPropertyChangedEvent;
		}

		if (disposing)
		{
			m_actionGeneratorExpression.Dispose();
		}

		base.Dispose(disposing);
	}

	private IComputedAttributeDatatypeConfig ModelConfig => (IComputedAttributeDatatypeConfig)Model.Config;

	private void UpdateExpressionValidation()
	{
		var errorInfo = default(DocumentErrorInfo?);
		var issueInfo = ModelConfig.ExpressionValidationStatus;
		if (issueInfo is not null)
		{
			errorInfo = new DocumentErrorInfo(ErrorManager, issueInfo.Severity, $"Invalid expression for attribute '{Name}'", issueInfo.Description, BringExpressionIntoView, issueInfo.Description);
		}

		ErrorManager.SetError(nameof(Expression), errorInfo);
	}

	private void BringExpressionIntoView()
	{
		ParentEditionContext!.BringIntoView(this);
		ExpressionSetFocus.Activate();
	}

	private void OnModelConfigPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is null)
		{
			return;
		}

		if (e.PropertyName is nameof(IComputedAttributeDatatypeConfig.ExpressionValidationStatus))
		{
			UpdateExpressionValidation();
		}
		else if (e.PropertyName is nameof(Expression))
		{
			OnPropertyChanged(nameof(Expression));
		}
	}
}
