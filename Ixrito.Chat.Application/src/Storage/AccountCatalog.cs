/*
 * Builds the provider account list with the built-in Spark account first, made from the base URL,
 * followed by every stored account whose id is not "spark". Active falls back to that first Spark
 * entry when ActiveAccountId matches nothing. Upsert ignores "spark" and replaces any account with
 * the same id, which moves the updated account to the end.
 */
namespace Ixrito.Chat.Storage;

/// <summary>Pure account-list computations (tech ch. 26, D2026080252): the built-in Spark account is always derived, never stored.</summary>
public static class AccountCatalog
{
    public static IReadOnlyList<ProviderAccount> All(ChatSettingsData settings, string sparkBaseUrl)
        => [ProviderAccount.Spark(sparkBaseUrl), .. settings.Accounts.Where(a => a.Id != "spark")];

    public static ProviderAccount Active(ChatSettingsData settings, string sparkBaseUrl)
    {
        IReadOnlyList<ProviderAccount> all = All(settings, sparkBaseUrl);
        return all.FirstOrDefault(a => a.Id == settings.ActiveAccountId) ?? all[0];
    }

    public static IReadOnlyList<ProviderAccount> Upsert(IReadOnlyList<ProviderAccount> accounts, ProviderAccount account)
    {
        if (account.Id == "spark")
            return accounts;
        List<ProviderAccount> list = accounts.Where(a => a.Id != account.Id).ToList();
        list.Add(account);
        return list;
    }

    public static IReadOnlyList<ProviderAccount> Remove(IReadOnlyList<ProviderAccount> accounts, string id)
        => accounts.Where(a => a.Id != id).ToList();
}
