/*
 * Starts sign-in asynchronously; IsAvailable reports whether sign-in is offered.
 */
namespace Ixrito.Administration.Application;

public interface ISignIn
{
    bool IsAvailable { get; }

    Task SignInAsync(CancellationToken ct = default);
}
