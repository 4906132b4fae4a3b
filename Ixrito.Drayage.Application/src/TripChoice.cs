namespace Ixrito.Drayage.Application;

// One option a picker offers: the id is stored, the name is shown.
public sealed record TripChoice(string Id, string Name);
