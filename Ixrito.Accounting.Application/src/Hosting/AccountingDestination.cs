namespace Ixrito.Accounting.Application.Hosting;

/// <summary>Where a screen asks the host to go: an area and, when there is one, the record to open there.</summary>
public sealed record AccountingDestination(AccountingModuleId Module, string? RecordKey = null);
