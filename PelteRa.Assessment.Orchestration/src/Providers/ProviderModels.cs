namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>Which LLM backend a connector should use.</summary>
public enum ProviderKind { Anthropic, OpenAi, Mock, Demo }
