using PelteRa.Services.AI;
using PelteRa.ViewModels.Dialogs.AI.Markdown;
using PelteRa.ViewModels.Dialogs.Settings;
using PelteRa.ViewModels.Services.Documents;

namespace PelteRa.ViewModels.Tests;

public sealed class AiAssistTests
{
    // A restated tail counts only from a word start of the typed text, and the space is decided on what remains.
    [Fact]
    public void CompletionDropsOnlyRestatedWords()
    {
        Assert.Equal(" limit the motor current to 5 A.", InlineCompletionService.PostProcess(" limit the motor current to 5 A.", "The pump shall"));
        Assert.Equal(" limit the motor current to 5 A.", InlineCompletionService.PostProcess("shall limit the motor current to 5 A.", "The pump shall"));
    }

    // Underscores inside identifiers in an AI answer or cell stay text, not emphasis that drops them.
    [Fact]
    public void IntrawordUnderscoresStayText()
    {
        foreach (string text in new[] { "set max_motor_current to 5 A", "see _max_current" })
            Assert.Equal(text, Assert.Single(MarkdownParser.ParseInlines(text)).Text);
    }

    // A shipped skill the user removes stays removed when the settings are read again.
    [Fact]
    public void RemovedShippedSkillStaysRemoved()
    {
        var settings = new SkillsSettingsVM();
        settings.SelectedSkill = settings.Skills.Single(s => s.Id == "jira");
        settings.RemoveCommand.Execute(null);
        settings.Save();
        Assert.DoesNotContain(ChatSkillSettings.Load().Skills, s => s.Id == "jira");
    }
}
