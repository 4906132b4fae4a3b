using System;

namespace Ixrito.Chat;

/// <summary>
/// A slash command: typing <c>/Name</c> in the input fires <see cref="Execute"/>
/// instead of waking the model.
/// </summary>
public sealed record ChatCommand(string Name, string Description, Action Execute);
