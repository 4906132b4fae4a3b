namespace Ixrito.Drayage.Application;

/// <summary>The four labels the app's sample data uses. Letters, not a meaning.</summary>
public enum YardBlock { A, B, C, D }
