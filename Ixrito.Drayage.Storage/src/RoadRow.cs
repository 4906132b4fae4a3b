using Ixrito.Application;
using MongoDB.Bson;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// One road document, read back from Mongo: its geometry alongside the remaining fields kept verbatim.
/// </summary>
internal sealed record RoadRow(GeometryFeature Geometry, BsonDocument Fields);
