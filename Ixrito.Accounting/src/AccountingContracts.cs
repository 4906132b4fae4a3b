namespace Ixrito.Accounting;

using System.Collections.Generic;
using System.IO;
using Ixrito.Markup;

// HOW THE CONTRACTS THEMSELVES GET HOME.
//
// The form contract states what a record IS; the view contract states what a
// collection of them looks like. They are read from files carried beside the
// binary; `Folder` is where they are looked up at run time.
public static class AccountingContracts
{
    /// <summary>
    /// The schemas are carried but never parsed by Form or View.
    /// </summary>
    public const string Schema = "_form.contract.schema.json";
    public const string ViewSchema = "_view.contract.schema.json";

    public const string ContactForm = "contacts.form.json";
    public const string ContactView = "contacts.view.json";
    public const string InvoiceForm = "invoices.form.json";
    public const string InvoiceView = "invoices.view.json";
    public const string ChargeCodeForm = "charge-codes.form.json";
    public const string ChargeCodeView = "charge-codes.view.json";

    // WHERE THEY LIVE. Beside the binary, under `contracts/accounting`.
    public static string Folder
        => Path.Combine(AppContext.BaseDirectory, "contracts", "accounting");

    /// <summary>
    /// Only the file name is joined; a name with a directory part or a rooted path makes
    /// Path.Combine resolve outside Folder.
    /// </summary>
    public static string PathOf(string name) => Path.Combine(Folder, name);

    // The contracts are LOADED FROM THIS ASSEMBLY'S COPY and nothing else.
    public static RecordFormContract Form(string name)
        => RecordFormContract.Parse(Read(name));

    public static MainViewContract View(string name)
        => MainViewContract.Parse(Read(name));

    private static string Read(string name)
    {
        string path = PathOf(name);
        // Checking existence first turns a missing contract into a FileNotFoundException that
        // names the contract and carries the full path, rather than a bare I/O failure.
        return System.IO.File.Exists(path)
            ? System.IO.File.ReadAllText(path)
            : throw new FileNotFoundException(
                $"The carried design contract {name} is not beside the binary. It ships in the package's contentFiles.",
                path);
    }

    /// <summary>
    /// Every file expected beside the binary, the two schemas included; Forms and Views list only
    /// the parseable contracts, so a new contract belongs here and in one of those lists.
    /// </summary>
    public static IReadOnlyList<string> Carried { get; } =
    [
        Schema, ViewSchema,
        ChargeCodeForm, ChargeCodeView,
        ContactForm, ContactView, InvoiceForm, InvoiceView,
    ];

    public static IReadOnlyList<string> Forms { get; } =
    [
        ChargeCodeForm, ContactForm, InvoiceForm,
    ];

    public static IReadOnlyList<string> Views { get; } =
    [
        ChargeCodeView, ContactView, InvoiceView,
    ];
}
