using PelteRa.Services.AI;
using PelteRa.ViewModels.Dialogs.Llm;

namespace PelteRa.ViewModels.Tests;

public sealed class SettingsTests
{
    // Choosing a preset fills its base URL and model; Save (as SettingsVM calls it) refuses a base URL that isn't
    // http(s) for the OpenAI-compatible kind, and stores the edited choice for the next Load.
    [Fact]
    public void ChosenProviderIsCheckedAndStored()
    {
        // Starting on the offline mock, the page lists no models and touches no network.
        new LlmProviderSettings { SelectedPresetName = "Offline mock (no API, no credits)", ProviderKind = LlmProviderSettings.MockKind }.Save();
        var page = new LlmProviderVM();
        page.SelectedPreset = page.Presets.Single(p => p.Name == "Ollama — Qwen3 8B (local)");
        Assert.Equal(("http://localhost:11434/v1", "qwen3:8b"), (page.BaseUrl, page.Model));

        page.BaseUrl = "localhost:11434/v1";
        Assert.False(page.SaveCommand.CanExecute(null));
        Assert.True(page.IsError);

        page.BaseUrl = "http://127.0.0.1:11434/v1";
        page.Model = "llama3";
        Assert.True(page.SaveCommand.CanExecute(null));
        page.SaveCommand.Execute(null);
        LlmProviderSettings saved = LlmProviderSettings.Load();
        Assert.Equal(("Ollama — Qwen3 8B (local)", LlmProviderSettings.OpenAiKind, "http://127.0.0.1:11434/v1", "llama3"),
            (saved.SelectedPresetName, saved.ProviderKind, saved.BaseUrl, saved.Model));
    }
}
