using PelteRa.Assessment.Orchestration.Providers;

namespace PelteRa.ViewModels.Dialogs.Llm
{
    /// <summary>
    /// One row in the model picker: the model id plus optional facts (pricing, vision) to show
    /// beside it.
    /// </summary>
    public sealed class ModelOptionVM
    {
        /// <summary>
        /// Copies the catalogue facts once; the row never changes after it is built.
        /// </summary>
        public ModelOptionVM(ModelInfo info)
        {
            Id = info.Id;
            InputPer1M = info.InputPer1M;
            OutputPer1M = info.OutputPer1M;
            SupportsVision = info.SupportsVision;
        }

        public string Id { get; }

        public decimal? InputPer1M { get; }

        public decimal? OutputPer1M { get; }

        public bool? SupportsVision { get; }

        /// <summary>Vision capability, or empty when the catalogue doesn't say.</summary>
        public string VisionText => SupportsVision == true ? "👁 vision" : string.Empty;

        /// <summary>USD per 1M tokens, or "pricing n/a" when the catalogue doesn't say.</summary>
        public string PricingText => InputPer1M == null || OutputPer1M == null
            ? "pricing n/a"
            : $"${InputPer1M:0.####} in / ${OutputPer1M:0.####} out per 1M";

        /// <summary>
        /// Returns the id so a plain picker or text search without a template shows the model id.
        /// </summary>
        public override string ToString() => Id;
    }
}
