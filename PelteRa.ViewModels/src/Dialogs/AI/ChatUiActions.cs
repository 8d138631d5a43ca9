/*
 * Exposes ChatUiActions to the assessment tool runner as a callable tool. It reads "action" and
 * "target" from the JSON arguments and passes them to the owning ChatUiActions. The result comes
 * back as an already-completed task, because Execute runs synchronously.
 */
using System.Threading.Tasks;
using System.Threading;

namespace PelteRa.ViewModels.Dialogs.AI;

public sealed partial class ChatUiActions
{
    public sealed partial class Tool : PelteRa.Assessment.Orchestration.Tools.IAssessmentTool
    {
        private readonly ChatUiActions m_actions;

        public Tool(ChatUiActions actions) { this.m_actions = actions; }

        public string Name => TOOL_NAME;
        public string Description => TOOL_DESCRIPTION;
        public string ParametersSchema => TOOL_SCHEMA;

        public Task<string> ExecuteAsync(string argumentsJson, PelteRa.Assessment.Orchestration.Tools.ToolContext context, CancellationToken ct = default)
        {
            string action = string.Empty;
            string? target = null;
            try
            {
                // Blank arguments parse as an empty object. A JSON array or scalar fails the cast,
                // so action stays empty. Any parse error, or a non-string "action" or "target", is
                // swallowed, and Execute still runs with whatever was read before the failure.
                var node = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson) as System.Text.Json.Nodes.JsonObject;
                action = node?["action"]?.GetValue<string>() ?? string.Empty;
                target = node?["target"]?.GetValue<string>();
            }
            catch { }
            return Task.FromResult(this.m_actions.Execute(action, target));
        }
    }
}
