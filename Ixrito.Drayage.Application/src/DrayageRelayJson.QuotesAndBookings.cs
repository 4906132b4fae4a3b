namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(Quote))]
[JsonSerializable(typeof(QuoteContainer))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(IReadOnlyList<Quote>))]
[JsonSerializable(typeof(IReadOnlyList<QuoteContainer>))]
[JsonSerializable(typeof(IReadOnlyList<Booking>))]
[JsonSerializable(typeof(System.DateOnly))]
public partial class DrayageRelayJson;
