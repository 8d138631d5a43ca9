/*
 * Wraps a delegate as an assessment tool. The constructor stores the name, description and
 * parameter schema, and ExecuteAsync parses the arguments JSON into an object and passes it with
 * the cancellation token to the delegate.
 */
using PelteRa.Assessment.Orchestration;
using PelteRa.Assessment.Orchestration.Tools;
using PelteRa.ViewModels.Dialogs.Jira;
using PelteRa.ViewModels.Workspace;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.ViewModels.Services.Jira;

/// <summary>
/// Tools an AI assistant calls during the chat to look into the project's Jira issues.
/// </summary>
public sealed partial class JiraChatTools
{
    private sealed class DelegateTool : IAssessmentTool
    {
        private readonly Func<JsonObject, CancellationToken, Task<string>> m_run;

        public DelegateTool(string name, string description, string schema, Func<JsonObject, CancellationToken, Task<string>> run)
        {
            Name = name;
            Description = description;
            ParametersSchema = schema;
            m_run = run;
        }

        public string Name { get; }

        public string Description { get; }

        public string ParametersSchema { get; }

        public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
        {
            JsonObject arguments;
            try
            {
                // Blank or whitespace arguments become an empty object, so a tool called without
                // arguments still runs.
                var json = string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson;
                // Valid JSON that is not an object, such as an array or the literal null, also
                // yields an empty JsonObject instead of failing.
                arguments = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
            }
            catch (JsonException ex)
            {
                // Malformed JSON returns a completed task holding the Error text instead of
                // throwing, and the delegate is not invoked.
                return Task.FromResult(Error("Arguments are not valid JSON: " + ex.Message));
            }

            // The ToolContext is not passed on, so the delegate sees only the parsed arguments and
            // the token.
            return m_run(arguments, cancellationToken);
        }
    }
}
