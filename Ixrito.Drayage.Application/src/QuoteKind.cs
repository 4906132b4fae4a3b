namespace Ixrito.Drayage.Application;

/// <summary>What a saved quote is.</summary>
public enum QuoteKind { PriceSheet, Quote }
