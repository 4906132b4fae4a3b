/*
 * Sealed positional records holding package, ship-result, channel-key, adoption and release data
 * for the client.
 */
namespace Ixrito.Platform.Client;

public sealed record PackageRow(string ProductId, int Version, string Notes, int FileCount, DateTime ShippedAt, string ShippedBy);
public sealed record ShipResultView(string Product, int Version, int Files, string Notes, DateTime ShippedAt, List<string> Warnings);
/// <summary>
/// NotifyWebhook is the only optional parameter and defaults to false when omitted.
/// </summary>
public sealed record ChannelKeyRow(string Id, string Customer, List<string> Products, bool Revoked, DateTime CreatedAt, string CreatedBy, bool NotifyWebhook = false);
public sealed record AdoptionVersionView(string Environment, int Version);
/// <summary>
/// Versions lists environment names, each paired with a version number.
/// </summary>
public sealed record AdoptionRow(string KeyId, string Customer, List<AdoptionVersionView> Versions, DateTime ReportedAt);
public sealed record ChannelReleaseView(int Version, string Notes, DateTime ShippedAt);
