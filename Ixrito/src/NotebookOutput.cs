namespace Ixrito;

/// <summary>One piece of kernel output shown under a notebook cell.</summary>
/// <param name="Text">Output text.</param>
/// <param name="IsError">True when the text comes from an error.</param>
public sealed record NotebookOutput(string Text, bool IsError);
