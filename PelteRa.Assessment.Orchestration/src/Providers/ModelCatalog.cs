using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>One listed model with best-known pricing, per 1M tokens.</summary>
public readonly record struct ModelInfo(
    string Id,
    decimal? InputPer1M,
    decimal? OutputPer1M,
    bool? SupportsVision = null);

/// <summary>
/// Provider model listing via GET {base}/models (Anthropic: /v1/models).
/// Listings are cached per provider and host for 24 hours. Pricing the
/// endpoint doesn't report is filled from ModelPricing, and vision support
/// is tagged from ModelCapabilities.
/// </summary>
public static class ModelCatalog
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(24);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelteRa", "model_catalog_cache.json");

    /// <summary>Cached listing (fresh within 24h), else live fetch, else stale cache.</summary>
    public static async Task<IReadOnlyList<ModelInfo>> GetAsync(
        ProviderKind kind, string apiKey, string? baseUrl,
        bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // The mock provider has no listing endpoint; it never touches the cache or the network.
        if (kind == ProviderKind.Mock) return Array.Empty<ModelInfo>();
        string host = HostKey(kind, baseUrl);
        // Keying by kind and host separates two OpenAI-compatible endpoints that share a kind.
        string cacheKey = kind + "|" + host;

        // The fresh-cache path only stores ids, so endpoint-supplied prices are lost and come from
        // ModelPricing instead.
        if (!forceRefresh && TryReadCache(cacheKey, out List<string>? cached) && cached is not null)
            return ApplyPricing(host, cached.Select(id => new ModelInfo(id, null, null)));

        try
        {
            IReadOnlyList<ModelInfo> fetched = await FetchAsync(kind, apiKey, baseUrl, cancellationToken)
                .ConfigureAwait(false);
            // Only a successful fetch is written; an empty successful listing still overwrites the
            // cached entry.
            WriteCache(cacheKey, fetched.Select(m => m.Id).ToList());
            return ApplyPricing(host, fetched);
        }
        catch when ((TryReadCache(cacheKey, out List<string>? stale) || true) && stale is { Count: > 0 })
        {
            return ApplyPricing(host, stale.Select(id => new ModelInfo(id, null, null)));
        }
    }

    /// <summary>Direct fetch with no caching at all — used by connection testing.</summary>
    public static async Task<IReadOnlyList<ModelInfo>> FetchAsync(
        ProviderKind kind, string apiKey, string? baseUrl, CancellationToken cancellationToken = default)
    {
        if (kind == ProviderKind.Mock) return Array.Empty<ModelInfo>();
        // Anthropic ignores baseUrl and always uses its fixed endpoint; limit=1000 asks for the
        // whole listing in one page.
        string url = kind == ProviderKind.Anthropic
            ? "https://api.anthropic.com/v1/models?limit=1000"
            : ModelsEndpoint(baseUrl);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (kind == ProviderKind.Anthropic)
        {
            request.Headers.Add("x-api-key", apiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
        }
        else if (!string.IsNullOrEmpty(apiKey))
        {
            request.Headers.Add("Authorization", "Bearer " + apiKey);
        }

        using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so the error message can include the server's
        // explanation, cut to 300 characters.
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Listing models failed ({(int)response.StatusCode}): {Trim(body)}");
        return ParseModels(body);
    }

    /// <summary>Parses a /models response body (sorted alphabetically).</summary>
    public static IReadOnlyList<ModelInfo> ParseModels(string json)
    {
        var list = new List<ModelInfo>();
        // Only an OpenAI-style {"data": [...]} shape is recognized; any other shape yields an
        // empty list. Malformed JSON throws.
        JsonArray? data = JsonNode.Parse(json)?["data"] as JsonArray;
        if (data is null) return list;
        foreach (JsonNode? node in data)
        {
            if (node is not JsonObject obj) continue;
            // GetValue<string> throws if "id" is present but not a string.
            string? id = obj["id"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id)) continue;
            decimal? input = null, output = null;
            if (obj["pricing"] is JsonObject pricing)
            {
                input = PerMillion(pricing["prompt"]);      // per-token value
                output = PerMillion(pricing["completion"]);
            }
            list.Add(new ModelInfo(id.Trim(), input, output));
        }
        // Case-insensitive sort so "GPT-4o" and "gpt-4o-mini" order together.
        return list.OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// pricing.prompt/completion are decimal values in dollars PER TOKEN
    /// — e.g. "0.0000006" — which must be scaled to dollars per 1M to match
    /// ModelPricing. Anything unparseable yields null so the caller falls
    /// back to the local table rather than trusting a malformed number.
    /// </summary>
    private static decimal? PerMillion(JsonNode? perToken)
    {
        if (perToken is null) return null;
        // Prices may arrive as JSON strings or numbers; numbers are read via their text form.
        // Example: "0.0000006" per token becomes 0.6 per 1M.
        string text = perToken is JsonValue value && value.TryGetValue(out string? s) ? s : perToken.ToString();
        return decimal.TryParse(text,
                                NumberStyles.Float, CultureInfo.InvariantCulture, out decimal v)
            ? v * 1_000_000m
            : null;
    }

    /// <summary>Tags vision support and fills pricing from ModelPricing for any id the endpoint didn't price.</summary>
    private static IReadOnlyList<ModelInfo> ApplyPricing(string host, IEnumerable<ModelInfo> models)
        => models.Select(m =>
        {
            var tagged = m with { SupportsVision = ModelCapabilities.SupportsVision(host, m.Id) };
            // Both prices must come from the endpoint to keep them; a half-priced entry is
            // replaced wholesale from the local table.
            if (tagged.InputPer1M.HasValue && tagged.OutputPer1M.HasValue) return tagged;
            ModelPricing.Price? p = ModelPricing.Lookup(host, tagged.Id);
            // With no table entry the model keeps whatever partial or null prices it had.
            if (!p.HasValue) return tagged;
            return tagged with { InputPer1M = p.Value.Input, OutputPer1M = p.Value.Output };
        }).ToList();

    /// <summary>The /models URL for an OpenAI-compatible base URL.</summary>
    public static string ModelsEndpoint(string? baseUrl)
    {
        string b = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1" : baseUrl.Trim();
        b = b.TrimEnd('/');
        // Models live at the API root; strip a full messages URL if one was given.
        if (b.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            b = b[..^"/chat/completions".Length];
        // A base URL already ending in /models is used as is, not doubled.
        if (!b.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
            b = b + "/models";
        return b;
    }

    /// <summary>
    /// Stable key for the provider host: "anthropic" for the Anthropic kind,
    /// otherwise derived from the OpenAI-compatible base URL.
    /// </summary>
    public static string HostKey(ProviderKind kind, string? baseUrl)
    {
        if (kind == ProviderKind.Anthropic) return "anthropic";
        // Lowercase the base URL once so the substring checks stay case-insensitive.
        string host = (baseUrl ?? string.Empty).ToLowerInvariant();
        // Order matters: a URL containing both "groq" and "localhost" resolves to groq, so a local
        // proxy with a named path will not be treated as ollama.
        if (host.Contains("groq")) return "groq";
        if (host.Contains("generativelanguage") || host.Contains("gemini")) return "gemini";
        if (host.Contains("cerebras")) return "cerebras";
        if (host.Contains("openrouter")) return "openrouter";
        if (host.Contains("localhost") || host.Contains("127.0.0.1")
            || host.Contains(":11434"))  // Ollama's default port
            return "ollama";
        // Any unrecognized base URL, including an empty one, is treated as openai.
        return "openai";
    }

    private static string Trim(string s) => s.Length <= 300 ? s : s[..300] + "…";

    private sealed class CacheFile { public Dictionary<string, CacheEntry> Entries { get; set; } = new(); }
    private sealed class CacheEntry { public DateTime FetchedUtc { get; set; } public List<string> Models { get; set; } = new(); }

    private static bool TryReadCache(string key, out List<string>? models)
    {
        models = null;
        try
        {
            if (!File.Exists(CachePath)) return false;
            var file = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(CachePath));
            // A key can be present but expired; models is still set so the caller can use it as
            // stale fallback while the method returns false.
            if (file is null || !file.Entries.TryGetValue(key, out CacheEntry? e)) return false;
            models = e.Models;
            return DateTime.UtcNow - e.FetchedUtc < CacheTtl;
        }
        catch { return false; }
    }

    private static void WriteCache(string key, List<string> models)
    {
        try
        {
            string? dir = Path.GetDirectoryName(CachePath);
            if (dir is not null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            CacheFile file;
            if (File.Exists(CachePath))
                file = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(CachePath)) ?? new CacheFile();
            else
                file = new CacheFile();
            file.Entries[key] = new CacheEntry { FetchedUtc = DateTime.UtcNow, Models = models };
            File.WriteAllText(CachePath, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best-effort; never fail a model setup over a cache write */ }
    }
}
