/*
 * A demo prompt's category, title, prompt text and attachments list.
 */
using System.Collections.Generic;

namespace PelteRa.Services.AI;

public record DemoPrompt(string Category, string Title, string Prompt, IReadOnlyList<string> Attachments);
