namespace Ixrito.Chat;

/// <summary>One event row: its seconds value, its text, and its tone.</summary>
public readonly record struct WorkflowEventRow(double Seconds, string Text, WorkflowEventTone Tone);
