using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Markup;

/// <summary>
/// How a host maps an <see cref="FormAction" /> to a live connector.
/// New actions should carry <see cref="FormAction.ConnectorId" /> and
/// <see cref="FormAction.EndpointId" />; <see cref="FormAction.Connector" /> /
/// <see cref="FormAction.Endpoint" /> are display hints refreshed from the resolved
/// document (for readable markup and legacy documents).
/// </summary>
public static class ConnectorBinding
{
	/// <summary>Resolves an action's connector from a host alias → instance map (ids first, names as legacy fallback).</summary>
	public static T? ResolveConnector<T>(
		IReadOnlyDictionary<string, T> byAlias,
		FormAction action)
		where T : class
	{
		// The id is tried first so a renamed connector still resolves; the name is used only when
		// the id is empty or not in the map.
		if (action.ConnectorId is { Length: > 0 } id && byAlias.TryGetValue(id, out var byId))
			return byId;
		if (action.Connector is { Length: > 0 } name && byAlias.TryGetValue(name, out var byName))
			return byName;
		return null;
	}

	/// <summary>Resolves an action's endpoint from a connector instance document.</summary>
	public static ConnectorEndpoint? ResolveEndpoint(
		ConnectorDocument connector,
		FormAction action)
	{
		// An id that no endpoint carries falls back to the key, so actions with stale ids still
		// bind.
		if (action.EndpointId is { Length: > 0 } id)
			if (connector.Endpoints.FirstOrDefault(e => e.Id == id) is { } byId)
				return byId;
		if (action.Endpoint is { Length: > 0 } key)
			return connector.Endpoints.FirstOrDefault(e =>
				string.Equals(e.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
		return null;
	}

	/// <summary>Binds an action to a connector instance + endpoint (keeps display hints in sync).</summary>
	public static void Bind(FormAction action, ConnectorDocument connector, ConnectorEndpoint endpoint)
	{
		action.Kind = "connector";
		// An empty id is stored as null rather than "", so ResolveConnector's Length check falls
		// straight through to the name.
		action.ConnectorId = connector.Id is { Length: > 0 } ? connector.Id : null;
		action.Connector = connector.Name;
		action.EndpointId = endpoint.Id is { Length: > 0 } ? endpoint.Id : null;
		action.Endpoint = endpoint.Key;
	}

	/// <summary>
	/// Refreshes display hints from the resolved connector. Returns true if either
	/// hint changed — callers persist only then.
	/// </summary>
	public static bool RefreshHints(FormAction action, ConnectorDocument connector)
	{
		// Hints are refreshed only for an action already bound to this connector by id; name-only
		// actions are never rewritten.
		if (action.ConnectorId is not { Length: > 0 } id || action.ConnectorId != connector.Id)
		{
			return false;
		}

		var stale = false;
		if (action.Connector != connector.Name)
		{
			action.Connector = connector.Name;
			stale = true;
		}

		// The endpoint hint changes only when an endpoint resolves; an unresolved endpoint keeps
		// its old hint.
		if (ResolveEndpoint(connector, action) is { } endpoint && action.Endpoint != endpoint.Key)
		{
			action.Endpoint = endpoint.Key;
			stale = true;
		}

		return stale;
	}

	/// <summary>
	/// Assigns fresh ids to a connector document and its endpoints — the re-key a
	/// host performs when duplicating a connector.
	/// </summary>
	public static void Reidentify(ConnectorDocument connector)
	{
		// Format "n" gives 32 hex digits with no hyphens; a duplicate must not share ids with its
		// source, or id lookups would hit the original.
		connector.Id = Guid.NewGuid().ToString("n");
		foreach (var endpoint in connector.Endpoints)
		{
			endpoint.Id = Guid.NewGuid().ToString("n");
		}
	}
}

/// <summary>A connector's authentication style.</summary>
public sealed class ConnectorAuth
{
	/// <summary>The authentication style.</summary>
	[System.ComponentModel.Description("Authentication style.")]
	public ConnectorAuthKind Kind { get; set; }

	/// <summary>The header name for <see cref="ConnectorAuthKind.ApiKey"/> auth (<c>X-Api-Key</c> by default).</summary>
	[System.ComponentModel.Description("Header name for ApiKey auth (e.g. X-Api-Key).")]
	public string HeaderName { get; set; } = "X-Api-Key";
}

/// <summary>One declared path/query/header parameter from the OpenAPI spec.</summary>
public sealed class EndpointParameter
{
	/// <summary>The parameter name.</summary>
	[System.ComponentModel.Description("Parameter name.")]
	public string Name { get; set; } = "";

	/// <summary>Where it goes — <c>path</c>, <c>query</c>, or <c>header</c>.</summary>
	[System.ComponentModel.Description("Location: path, query, or header.")]
	public string In { get; set; } = "query";

	/// <summary>A schema/type hint (<c>string</c>, <c>integer</c>, …) for the editor.</summary>
	[System.ComponentModel.Description("Schema/type hint (string, integer, …) for the editor.")]
	public string Type { get; set; } = "string";

	/// <summary>Whether the request is invalid without it — Send is disabled until filled.</summary>
	[System.ComponentModel.Description("Required parameters must be filled before Send.")]
	public bool Required { get; set; }

	/// <summary>The human description from the spec, when declared.</summary>
	[System.ComponentModel.Description("Human description from the spec.")]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string? Description { get; set; }
}

/// <summary>One key/value row (a query parameter or a request header) in a request sample.</summary>
public sealed class SampleEntry
{
	/// <summary>The parameter or header name.</summary>
	public string Key { get; set; } = "";

	/// <summary>The value to send.</summary>
	public string Value { get; set; } = "";

	/// <summary>False sends nothing for this row; defaults on for rows written without it.</summary>
	public bool Enabled { get; set; } = true;
}

/// <summary>A reusable request shape — path parameters, query rows, an arbitrary header set, and a body.</summary>
public sealed class RequestSample
{
	/// <summary>The sample's name.</summary>
	[System.ComponentModel.Description("Sample name shown in the picker.")]
	public string Name { get; set; } = "";

	/// <summary>Path-parameter values, by the spec's own parameter name — unlike <see cref="Query"/>/<see cref="Headers"/> (rows), a single map.</summary>
	[System.ComponentModel.Description("Path parameter name → value.")]
	public Dictionary<string, string> Parameters { get; set; } = [];

	/// <summary>Query rows — the spec's declared query parameters and any ad-hoc rows on top.</summary>
	[System.ComponentModel.Description("Query parameters (spec + ad-hoc).")]
	public List<SampleEntry> Query { get; set; } = [];

	/// <summary>Header rows — the spec's declared header parameters plus any ad-hoc rows.</summary>
	[System.ComponentModel.Description("Request headers (spec + ad-hoc).")]
	public List<SampleEntry> Headers { get; set; } = [];

	/// <summary>The JSON request body (empty for GET/DELETE).</summary>
	[System.ComponentModel.Description("JSON request body (empty for GET/DELETE).")]
	public string Body { get; set; } = "";
}

/// <summary>A captured HTTP response.</summary>
public sealed class SavedResponse
{
	/// <summary>The HTTP status code.</summary>
	[System.ComponentModel.Description("HTTP status code.")]
	public int Status { get; set; }

	/// <summary>The capture's name.</summary>
	[System.ComponentModel.Description("Capture name.")]
	public string Name { get; set; } = "";

	/// <summary>The response body.</summary>
	[System.ComponentModel.Description("Response body (JSON, capped in size).")]
	public string Body { get; set; } = "";

	/// <summary>The capture's time in ISO-8601 format.</summary>
	[System.ComponentModel.Description("ISO-8601 capture time.")]
	public string CapturedAt { get; set; } = "";
}
