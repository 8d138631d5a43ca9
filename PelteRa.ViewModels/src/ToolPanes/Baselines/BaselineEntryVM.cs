/*
 * Turns one persisted BaselineRecord into read-only display values for a row in the Baselines
 * view, copying and reshaping each field once in the constructor. StatusText is computed on each
 * read from the signed flag and the approval counts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;

namespace PelteRa.ViewModels.ToolPanes.Baselines
{
    /// <summary>
    /// Row in the Baselines view — a governance-manifest baseline over one scope.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class BaselineEntryVM : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>Wraps a persisted baseline record for display.</summary>
        public BaselineEntryVM(BaselineRecord record)
        {
            Id = record.Id;
            Name = record.Name;
            Scope = BaselineScope.Parse(record.Scope).Description;   // never a raw row-data string
            Author = record.Author;
            Date = record.CreatedUtc;
            IsSigned = record.IsSigned;
            ApprovalCount = record.ApprovalCount;
            // A record with no required count gets 1, so one approval on an unsigned baseline
            // reads "Pending (1 of 1)".
            RequiredApprovals = record.RequiredApprovals.GetValueOrDefault(1);
            // Hashes of 12 characters or fewer are kept whole, so the slice cannot run past the
            // end. A 64-character SHA-256 hex string shows only its first 12 characters.
            ManifestHashShort = record.ManifestSha256.Length >= 12
                ? record.ManifestSha256[..12]
                : record.ManifestSha256;
        }

        #endregion

        #region Events

        /// <inheritdoc />
        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion

        #region Properties

        public string Id
        {
            get;
        }

        public string Name
        {
            get;
        }

        public string Scope
        {
            get;
        }

        public string Author
        {
            get;
        }

        public DateTimeOffset Date
        {
            get;
        }

        public bool IsSigned
        {
            get;
        }

        public int ApprovalCount
        {
            get;
        }

        /// <summary>Shortened manifest hash, for display.</summary>
        public string ManifestHashShort
        {
            get;
        }

        /// <summary>Approvals needed for signing; 1 when the record leaves it unset.</summary>
        public int RequiredApprovals
        {
            get;
        }

        /// <summary>Workflow state, for display.</summary>
        public string StatusText
        {
            get
            {
                // A signed baseline always reads "Approved", whatever its counts. An unsigned one
                // with 2 of 3 approvals reads "Pending (2 of 3)", and one with 0 approvals reads
                // "Draft".
                if (IsSigned)
                {
                    return $"Approved ({ApprovalCount})";
                }

                return ApprovalCount > 0 ? $"Pending ({ApprovalCount} of {RequiredApprovals})" : "Draft";
            }
        }

        #endregion
    }
}
