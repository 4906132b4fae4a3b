namespace Ixrito.Drayage.Application;

/// <summary>The one question every trip row is consulted for.</summary>
public enum TripStatus { Pending, Completed }
