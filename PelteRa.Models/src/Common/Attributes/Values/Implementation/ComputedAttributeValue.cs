using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.I18N;
using PelteRa.Models.Issues.Implementation;
using System.ComponentModel;
using System.Xml.Linq;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Attributes.Values.Implementation
{
    /// <summary>
    /// Represents an attribute value with a computed expression.
    /// This class extends the base AttributeValue class, specifically for computed attributes.
    /// It includes properties for accessing and updating the computed value, as well as methods for clearing the computed result and updating the validation status.
    /// </summary>
    internal sealed class ComputedAttributeValue : AttributeValue<double>, IComputedAttributeValue
    {
        #region Properties

        /// <summary>
        /// Gets the definition of the attribute.
        /// </summary>
        /// <remarks>
        /// This property represents the definition associated with the attribute, including its name, data type, and constraints.
        /// </remarks>
        public new IComputedAttributeDefinition Definition => (IComputedAttributeDefinition)base.Definition;

        public string Expression => Definition.Expression;

        #endregion
        #region Constructors

        internal ComputedAttributeValue(IAttributeDefinition definition) :
            base(definition)
        {
        }

        internal ComputedAttributeValue(ComputedAttributeValue other)
            : base(other.Definition, other.Value)
        {
        }

        /// <summary>
        /// The XML is not read: a loaded computed value starts from the initial value and is filled
        /// by a later UpdateComputedResult.
        /// </summary>
        internal ComputedAttributeValue(XElement sourceElement, IAttributeDefinition definition)
            : base(definition)
        {
        }
        #endregion

        /// <summary>
        /// Updates the computed result of the attribute.
        /// </summary>
        /// <param name="result">The computed expression result.</param>
        /// <remarks>
        /// This method updates the value of the attribute with the computed result, and sets the validation status accordingly.
        /// </remarks>
        public void UpdateComputedResult(ComputedExpressionResult result)
        {
            if (result.IsSuccess)
            {
                // Setting Value also revalidates through the definition, and the status is then
                // cleared to null, so a successful computation always ends with no issue.
                Value = result.Value;
                SetValidationStatus(null);
            }
            else
            {
                // A failed computation keeps the previous Value and only sets a warning.
                string baseMessage = result.ErrorMessage ?? "the value could not be computed.";

                string errorDescription = "Computed '[" + Name + "]': " + baseMessage;

                SetValidationStatus(new IssueInfo(
                    PelteRa.Models.Issues.EIssueSeverity.Warning,
                    LibraryLocalizer.Localize(errorDescription)));
            }
        }


        /// <summary>
        /// Clears the computed result of the attribute value.
        /// This method sets the validation status of the attribute value to null, effectively clearing any previous computation results.
        /// </summary>
        public void ClearComputedResult()
        {
            SetValidationStatus(null);
        }

        private protected override bool OnDefinitionPropertyChangedEvent(string propertyName)
        {
            if (propertyName == nameof(IComputedAttributeDefinition.Expression))
            {
                OnPropertyChanged(nameof(Expression));
                // Expression changes are announced but never trigger revalidation.
                return false;
            }

            return false;
        }

        private void SetValidationStatus(Issues.IIssueInfo? status)
        {
            // Compares by severity and description so repeated identical failures raise no extra
            // change notification.
            if (!AreEquivalent(ValueValidationStatus, status))
                ValueValidationStatus = status;
        }

        /// <summary>
        /// Determines whether two IIssueInfo instances are equivalent.
        /// </summary>
        /// <param name="a">The first IIssueInfo instance to compare.</param>
        /// <param name="b">The second IIssueInfo instance to compare.</param>
        /// <returns>True if the instances are equivalent; otherwise, false.</returns>
        private static bool AreEquivalent(Issues.IIssueInfo? a, Issues.IIssueInfo? b)
        {
            if (a == null && b == null)
                return true;

            if (a == null || b == null)
                return false;

            return a.Severity == b.Severity
                   && a.Description == b.Description;
        }
    }
}
