/*
 * Two immutable records hold account data: AccountRow describes one listed entry with its flags,
 * and AccountsSave bundles accounts, active id and an optional key.
 */
using System.Text.Json;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

public sealed record AccountRow(
    string Id,
    string DisplayName,
    string Detail,
    bool IsActive,
    bool CanRemove,
    bool IsDraft = false)
{
    /// <summary>
    /// The positional constructor leaves this null, so it is set only through an object initializer
    /// or a with-expression.
    /// </summary>
    public ProviderAccount? Account { get; init; }
}

public sealed record AccountsSave(
    IReadOnlyList<ProviderAccount> Accounts,
    string? ActiveAccountId,
    (string AccountId, string ApiKey)? KeyToSave,
    bool Created);
