/*
 * Holds one row of the file history list: data copied from a FileVersionInfo plus its 1-based
 * position. ChangeType is the only value that can change, and it raises a property-change
 * notification.
 */
using System;
using PelteRa.Services.Git;

namespace PelteRa.ViewModels.ToolPanes.FileHistory
{
    public class FileVersionEntryVM : Utilities.DotNet.Observables.ObservableObject
    {
        //
        // Constructors.
        //
        public FileVersionEntryVM(FileVersionInfo info, int versionIndex)
        {
            // The position comes from the caller's count, so it starts at 1.
            VersionIndex = versionIndex;
            Date = info.Date;
            Author = info.Author;
            CommitComment = info.CommitMessage;
            ShortSha = info.ShortSha;
            CommitSha = info.CommitSha;
            FilePath = info.FilePath;
        }
        //
        // Properties.
        //
        public int VersionIndex { get; }

        public DateTimeOffset Date { get; }

        public string Author { get; }

        public string CommitComment { get; }

        private string? m_changeType;
        /// <summary>
        /// Null means not yet looked up; FileHistoryVM fills it in when the entry is selected.
        /// </summary>
        public string? ChangeType
        {
            get => m_changeType;
            set
            {
                if (m_changeType != value)
                {
                    m_changeType = value;
                    OnPropertyChanged(nameof(ChangeType));
                }
            }
        }

        public string ShortSha { get; }

        public string CommitSha { get; }

        public string FilePath { get; }
    }
}
