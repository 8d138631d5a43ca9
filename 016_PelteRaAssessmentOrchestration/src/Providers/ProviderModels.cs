namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>Which LLM backend a connector should use.</summary>
public enum ProviderKind { Anthropic, OpenAi, Mock, Demo }

/// <summary>Role of a provider-free chat message.</summary>
public enum ChatRole { System, User, Assistant, Tool }
