namespace Ixrito.Drayage.Application;

using Ixrito.Application;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(IReadOnlyList<BookingContainer>))]
public partial class DrayageRelayJson;
