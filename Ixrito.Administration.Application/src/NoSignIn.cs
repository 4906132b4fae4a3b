namespace Ixrito.Administration.Application;

/// <summary>No sign-in bound: none is offered, and asking for one signs nobody in.</summary>
public sealed class NoSignIn : ISignIn
{
    public bool IsAvailable => false;

    public Task SignInAsync(CancellationToken ct = default) => Task.CompletedTask;
}
