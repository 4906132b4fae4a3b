using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// The service-area picker's place catalog in MongoDB: <c>geography_city</c>, one document per place.
///
/// Lookups project exactly the fields a row needs.
/// </summary>
internal sealed class MongoServiceAreaCities : IServiceAreaCities
{
	public const string ServiceAreaCityCollection = "geography_city";

	/// <summary>The fields a row needs.</summary>
	internal static readonly string[] Fields =
	{
		"place_geoid", "name", "state", "county", "county_geoid",
		"cbsa", "cbsa_title", "lat", "lng", "is_cdp", "locode"
	};

	private readonly IServiceAreaCityRows _rows;
	public string DatabaseName { get; }

	/// <summary>
	/// The repository against the reference database, unless <paramref name="database"/> names another.
	/// </summary>
	public MongoServiceAreaCities(string connectionString, string? database = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
		// An empty or null name falls back to the reference database.
		var name = database is { Length: > 0 } ? database : DocumentDatabaseName.ResolveReference();
		DatabaseName = name;
		// The connection opens lazily on the first query, so building the repository never touches
		// the database.
		_rows = new MongoServiceAreaCityRows(new Lazy<IMongoCollection<BsonDocument>>(() =>
			DocumentDatabase.Connect(connectionString, name)
				.GetCollection<BsonDocument>(ServiceAreaCityCollection)));
	}

	/// <param name="rows">Injected by tests; <paramref name="database"/> is only what <c>DatabaseName</c> reports.</param>
	internal MongoServiceAreaCities(IServiceAreaCityRows rows, string database = "test")
	{
		_rows = rows;
		DatabaseName = database;
	}

	/// <summary>Placed in <paramref name="cbsa"/> — a metro area the operator picks.</summary>
	public Task<IReadOnlyList<ServiceAreaCity>> InMarketAsync(string cbsa, CancellationToken ct = default) =>
		QueryAsync(new BsonDocument("cbsa", cbsa), limit: 5000, ct);

	/// <summary>Placed in <paramref name="countyGeoid"/> — the county's 5-digit FIPS.</summary>
	public Task<IReadOnlyList<ServiceAreaCity>> InCountyAsync(string countyGeoid, CancellationToken ct = default) =>
		QueryAsync(new BsonDocument("county_geoid", countyGeoid), limit: 5000, ct);

	/// <summary>
	/// Everything within <paramref name="miles"/> of <paramref name="latitude"/>/<paramref name="longitude"/>.
	/// A bounding box narrows the query, and the great-circle distance decides.
	/// </summary>
	public async Task<IReadOnlyList<ServiceAreaCity>> WithinAsync(
		double latitude,
		double longitude,
		double miles,
		CancellationToken ct = default)
	{
		// A zero or negative radius matches nothing, and the store is never queried.
		if (miles <= 0) return Array.Empty<ServiceAreaCity>();

		// A degree of latitude is ~69 miles; longitude shortens toward the poles, so the box is wider
		// there to still cover the same ground.
		const double milesPerDegree = 69;
		// Example: 69 miles gives a latitude span of 1 degree; at latitude 60 the cosine is 0.5,
		// so the longitude span is 2 degrees.
		var latitudeSpan = miles / milesPerDegree;
		// The 0.05 floor keeps the divisor above zero near the poles, so the span stays finite; at
		// 89.9° the box is at most 20 times wider than at the equator instead of infinite.
		var longitudeSpan = miles / (milesPerDegree * Math.Max(0.05, Math.Cos(latitude * Math.PI / 180)));

		// The box is a superset of the circle, so the 20000 cap rather than the default 2000 keeps
		// large radii from cutting off places that the distance check would keep. A box crossing
		// the antimeridian or a pole is not wrapped, so places past ±180 longitude are not found.
		var box = await InBoxAsync(
			latitude - latitudeSpan, longitude - longitudeSpan, latitude + latitudeSpan, longitude + longitudeSpan, limit: 20000, ct: ct)
			.ConfigureAwait(false);

		var rows = new List<ServiceAreaCity>();
		// The box corners lie farther than the radius; only the great-circle distance decides what
		// is kept.
		rows.AddRange(box.Where(c => ServiceAreaService.MilesBetween(latitude, longitude, c.Latitude, c.Longitude) <= miles));
		return rows;
	}

	/// <summary>Review mode's subset — only the places named in the rules.</summary>
	public Task<IReadOnlyList<ServiceAreaCity>> FindAsync(IReadOnlyCollection<string> placeGeoids, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(placeGeoids);
		// An empty $in would match nothing, so the round trip is skipped.
		if (placeGeoids.Count == 0)
			return Task.FromResult<IReadOnlyList<ServiceAreaCity>>(Array.Empty<ServiceAreaCity>());

		// The limit equals the number of ids asked for, so duplicate ids in the input lower the
		// cap without adding rows.
		return QueryAsync(
			new BsonDocument("place_geoid", new BsonDocument("$in", new BsonArray(placeGeoids))),
			limit: placeGeoids.Count, ct);
	}

	/// <summary>Names by prefix, case-insensitively — what an autocomplete asks as keys are typed.</summary>
	public Task<IReadOnlyList<ServiceAreaCity>> SearchAsync(string text, int limit = 20, CancellationToken ct = default)
	{
		var term = text?.Trim() ?? "";
		if (term.Length == 0)
			return Task.FromResult<IReadOnlyList<ServiceAreaCity>>(Array.Empty<ServiceAreaCity>());

		// The term is escaped so that characters like "." or "(" match literally; the leading ^
		// anchors to the start of the name, so "san" finds "San Diego" but not "Pleasanton".
		var filter = new BsonDocument("name",
			new BsonDocument { { "$regex", "^" + Regex.Escape(term) }, { "$options", "i" } });

		return QueryAsync(filter, limit, ct, sortBy: "name");
	}

	/// <summary>Every place inside a latitude/longitude bounding box.</summary>
	public Task<IReadOnlyList<ServiceAreaCity>> InBoxAsync(
		double south,
		double west,
		double north,
		double east,
		int limit = 2000,
		CancellationToken ct = default)
	{
		var filter = new BsonDocument
		{
			{ "lat", new BsonDocument { { "$gte", south }, { "$lte", north } } },
			{ "lng", new BsonDocument { { "$gte", west }, { "$lte", east } } }
		};

		return QueryAsync(filter, limit, ct);
	}

	/// <summary>Metro areas whose title contains the text, case-insensitively, ordered by title.</summary>
	public async Task<IReadOnlyList<ServiceAreaMarket>> MarketsAsync(string text, int limit = 20, CancellationToken ct = default)
	{
		var term = text?.Trim() ?? "";
		// Places outside any metro carry no cbsa and are left out of the metro list.
		var filter = new BsonDocument("cbsa", new BsonDocument("$ne", BsonNull.Value));
		if (term.Length > 0)
			filter.Add("cbsa_title", new BsonDocument { { "$regex", Regex.Escape(term) }, { "$options", "i" } });

		var rows = await _rows.DistinctAsync(new[] { "cbsa", "cbsa_title" }, filter, ct).ConfigureAwait(false);

		var markets = new List<ServiceAreaMarket>();
		// Sorting and the limit run here in memory after every distinct pair comes back, so the
		// limit does not shrink the aggregation. Rows whose code or title is not a string are
		// dropped.
		markets.AddRange(rows
			.Where(r => r.TryGetValue("cbsa", out var c) && c.IsString && r.TryGetValue("cbsa_title", out var t) && t.IsString)
			.Select(r => new ServiceAreaMarket(r["cbsa"].AsString, r["cbsa_title"].AsString))
			.OrderBy(m => m.Title, StringComparer.Ordinal)
			.Take(limit));
		return markets;
	}

	/// <summary>Every state the cities are in, ordered — the first step of the dropdown.</summary>
	public async Task<IReadOnlyList<string>> StatesAsync(CancellationToken ct = default)
	{
		var rows = await _rows.DistinctAsync(new[] { "state" },
			new BsonDocument("state", new BsonDocument("$ne", BsonNull.Value)), ct).ConfigureAwait(false);

		var states = new List<string>();
		states.AddRange(rows
			.Where(r => r.TryGetValue("state", out var s) && s.IsString)
			.Select(r => r["state"].AsString)
			.Distinct(StringComparer.Ordinal)
			.Order(StringComparer.Ordinal));
		return states;
	}

	/// <summary>The counties in a state, ordered by name — the second step.</summary>
	public async Task<IReadOnlyList<ServiceAreaCounty>> CountiesAsync(string state, CancellationToken ct = default)
	{
		var rows = await _rows.DistinctAsync(new[] { "county_geoid", "county" },
			new BsonDocument { { "state", state }, { "county_geoid", new BsonDocument("$ne", BsonNull.Value) } }, ct).ConfigureAwait(false);

		var counties = new List<ServiceAreaCounty>();
		counties.AddRange(rows
			.Where(r => r.TryGetValue("county_geoid", out var g) && g.IsString)
			.Select(r => new ServiceAreaCounty(
				r["county_geoid"].AsString,
				r.TryGetValue("county", out var n) && n.IsString ? n.AsString : r["county_geoid"].AsString,
				state))
			.OrderBy(c => c.Name, StringComparer.Ordinal));
		return counties;
	}

	private async Task<IReadOnlyList<ServiceAreaCity>> QueryAsync(
		BsonDocument filter,
		int limit,
		CancellationToken ct,
		string? sortBy = null)
	{
		var rows = await _rows.FindAsync(filter, Fields, limit, sortBy, ct).ConfigureAwait(false);
		var cities = new List<ServiceAreaCity>();
		// Rows that Map rejects are dropped, so the result can be shorter than the limit even when
		// more documents matched.
		cities.AddRange(rows.Select(Map).OfType<ServiceAreaCity>());
		return cities;
	}

	/// <summary>One row to a city. A row with no coordinates is not worth drawing, and is skipped rather than
	/// placed at 0,0.</summary>
	internal static ServiceAreaCity? Map(BsonDocument row)
	{
		if (!row.TryGetValue("lat", out var lat) || !lat.IsNumeric ||
			!row.TryGetValue("lng", out var lng) || !lng.IsNumeric) return null;

		var geoid = Text(row, "place_geoid");
		// A row without a place id has no identity for FindAsync or the rules to refer to, so it
		// is skipped.
		if (geoid.Length == 0) return null;

		return new ServiceAreaCity(
			geoid,
			Text(row, "name", geoid),
			Text(row, "state"),
			Text(row, "county"),
			Text(row, "county_geoid"),
			Text(row, "cbsa"),
			Text(row, "cbsa_title"),
			lat.ToDouble(),
			lng.ToDouble(),
			row.TryGetValue("is_cdp", out var cdp) && cdp.IsBoolean && cdp.AsBoolean,
			row.TryGetValue("locode", out var l) && l.IsString ? l.AsString : null);
	}

	private static string Text(BsonDocument row, string field, string fallback = "") =>
		row.TryGetValue(field, out var v) && v.IsString ? v.AsString : fallback;
}

/// <summary>
/// The two queries the catalog needs — kept off Mongo's driver surface so the storage is testable without a
/// database.
/// </summary>
internal interface IServiceAreaCityRows
{
	Task<IReadOnlyList<BsonDocument>> FindAsync(
		BsonDocument filter,
		IReadOnlyList<string> fields,
		int limit,
		string? sortBy,
		CancellationToken ct);

	/// <summary>Distinct combinations of <paramref name="fields"/> among the rows <paramref name="filter"/> selects.</summary>
	Task<IReadOnlyList<BsonDocument>> DistinctAsync(IReadOnlyList<string> fields, BsonDocument filter, CancellationToken ct);
}

internal sealed class MongoServiceAreaCityRows(Lazy<IMongoCollection<BsonDocument>> rows) : IServiceAreaCityRows
{
	public async Task<IReadOnlyList<BsonDocument>> FindAsync(
		BsonDocument filter,
		IReadOnlyList<string> fields,
		int limit,
		string? sortBy,
		CancellationToken ct)
	{
		var projection = new BsonDocument(fields.Select(f => new BsonElement(f, 1)));
		var find = rows.Value.Find(filter).Project(projection).Limit(limit);
		// Without a sort the order of rows, and which rows the limit keeps, is whatever the server
		// returns.
		if (sortBy is not null)
			find = find.Sort(Builders<BsonDocument>.Sort.Ascending(sortBy));

		return await find.ToListAsync(ct).ConfigureAwait(false);
	}

	// Groups on the fields and lifts each group's key back to the root, one document per combination.
	public async Task<IReadOnlyList<BsonDocument>> DistinctAsync(
		IReadOnlyList<string> fields,
		BsonDocument filter,
		CancellationToken ct)
	{
		// Each field becomes part of the group key under its own name, so $replaceRoot returns
		// documents shaped like {cbsa, cbsa_title}.
		var key = new BsonDocument(fields.Select(f => new BsonElement(f, "$" + f)));
		BsonDocument[] pipeline =
		[
			new BsonDocument("$match", filter),
			new BsonDocument("$group", new BsonDocument("_id", key)),
			new BsonDocument("$replaceRoot", new BsonDocument("newRoot", "$_id"))
		];
		return await rows.Value.Aggregate<BsonDocument>(pipeline, cancellationToken: ct).ToListAsync(ct).ConfigureAwait(false);
	}
}
