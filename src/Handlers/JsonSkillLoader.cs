/*
 * Reads a skill definition file as JSON, with case-insensitive property names, into the
 * JsonSkillDefinition class tree and wraps the result in a JsonSkillHandler.
 */
using System;
using System.IO;
using System.Text.Json;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public static class JsonSkillLoader
{
    /// <summary>
    /// File and JSON errors are not caught here and reach the caller. A file holding only the
    /// literal null yields null instead of a handler.
    /// </summary>
    public static IActionHandler? Load(string filePath)
    {
        var json = File.ReadAllText(filePath);
        var def = JsonSerializer.Deserialize<JsonSkillDefinition>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        return def != null ? new JsonSkillHandler(def) : null;
    }
}

public class JsonSkillDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public string Prefix { get; set; } = "";
    public JsonSkillCredential? Credential { get; set; }
    /// <summary>
    /// Request and Response have no initializer, so they stay null when the file omits those
    /// sections.
    /// </summary>
    public JsonSkillRequest Request { get; set; }
    public JsonSkillResponse Response { get; set; }
    public JsonSkillCache? Cache { get; set; }
}

public class JsonSkillCredential
{
    /// <summary>
    /// Used when the credential section leaves the type out.
    /// </summary>
    public string Type { get; set; } = "bearer_token";
    public string CredentialKey { get; set; } = "";
}

public class JsonSkillRequest
{
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = "";
    public System.Collections.Generic.Dictionary<string, string>? Headers { get; set; }
    public object? Body { get; set; }
}

public class JsonSkillResponse
{
    public string ResultsPath { get; set; } = "results";
    public string TitleField { get; set; } = "title";
    public string? SubtitleField { get; set; }
    public string? ActionUrl { get; set; }
}

public class JsonSkillCache
{
    /// <summary>
    /// Ttl is in seconds and defaults to 0 when the cache section omits it.
    /// </summary>
    public int Ttl { get; set; }
}
