/*
 * Supplies a sequence of FuzzyCandidate items, taking no filtering argument.
 */
using System.Collections.Generic;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Matching
{
    public interface IFuzzyCandidateSource
    {
        IEnumerable<FuzzyCandidate> Candidates();
    }
}
