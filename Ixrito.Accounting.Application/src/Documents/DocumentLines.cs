using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Application.Settlement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>
/// The validation and charge-code resolution every document's lines pass before the
/// store, kept in one place so every document refuses bad lines the same way.
/// </summary>
internal static class DocumentLines
{
	/// <summary>
	/// The reason these lines cannot be posted, or <c>null</c> when they can.
	/// </summary>
	public static String? Refusal(IReadOnlyList<DocumentLine> lines)
	{
		if (lines.Count == 0)
		{
			return "A document needs at least one line.";
		}
		for (Int32 i = 0; i < lines.Count; i++)
		{
			DocumentLine line = lines[i];
			// A line with a charge code may have a blank description, since resolution can fill it
			// from the code's name.
			if (String.IsNullOrWhiteSpace(line.Description) && String.IsNullOrWhiteSpace(line.ChargeCodeId))
			{
				return $"Line {i + 1} needs a description or a charge code.";
			}
			// Zero counts as refused, so a line never posts with no quantity.
			if (line.Quantity <= 0m)
			{
				return $"Line {i + 1}, {line.Description.Trim()}: the quantity must be more than zero.";
			}
			if (line.UnitPrice < 0m)
			{
				return $"Line {i + 1}, {line.Description.Trim()}: the price cannot be negative. "
				     + "A reduction is a credit.";
			}
		}

		// A payment targets a line by its id, so two lines cannot share one. Blank ids are
		// skipped; they are numbered later. Ids are compared ordinally and case-sensitively.
		var duplicate = lines.Where(l => l.Id.Length > 0)
		                     .GroupBy(l => l.Id, StringComparer.Ordinal)
		                     .FirstOrDefault(g => g.Count() > 1);
		return duplicate is { } dup
			       ? $"Two lines share the id {dup.Key}. A payment targets a line by its id."
			       : null;
	}

	/// <summary>
	/// Lines with their charge codes resolved: the account taken from the code, and the
	/// description taken from the code's name where the line has none. Returns the reason
	/// instead when a code does not exist, is retired, or has no account for this side,
	/// in which case none of the lines is taken.
	/// </summary>
	public static async Task<(IReadOnlyList<DocumentLine>? Resolved, String? Refusal)>
		WithChargeCodesAsync(
			IBook book,
			IReadOnlyList<DocumentLine> lines,
			Boolean income,
			CancellationToken ct)
	{
		// Ids are trimmed and blanks dropped before the lookup, and the trimmed form is used again
		// per line so both agree.
		List<String> ids = lines.Select(l => l.ChargeCodeId?.Trim())
		                        .Where(id => !String.IsNullOrEmpty(id))
		                        .Distinct()
		                        .ToList();
		Dictionary<String, ChargeCode> codes = ids.Count == 0
			                                     ? new Dictionary<String, ChargeCode>()
			                                     : (await book.ChargeCodesByIdsAsync([.. ids], ct)
				                                        .ConfigureAwait(false))
			                                     .ToDictionary(c => c.Id, StringComparer.Ordinal);

		List<DocumentLine> resolved = new List<DocumentLine>(lines.Count);
		for (Int32 i = 0; i < lines.Count; i++)
		{
			DocumentLine line = lines[i];
			String?      id   = line.ChargeCodeId?.Trim();
			// A line with no code loses any account it carried, so a stale account code cannot
			// slip through.
			if (String.IsNullOrEmpty(id))
			{
				resolved.Add(line with { ChargeCodeId = null, AccountCode = null });
				continue;
			}
			if (!codes.TryGetValue(id, out ChargeCode? code))
			{
				// Returns on the first bad line; the lines resolved so far are dropped, so nothing
				// is taken partly.
				return (null, $"Line {i + 1}: there is no charge code {id}.");
			}
			if (code.IsRetired)
			{
				return (null, $"Line {i + 1}: {code.Code} is retired and raises nothing new.");
			}
			// The side decides the account: income lines use the income account, bills the expense
			// account.
			String account = income ? code.IncomeAccount : code.ExpenseAccount;
			if (account.Length == 0)
			{
				return income
					       ? (null, $"Line {i + 1}: {code.Code} has no income account, so it cannot price an invoice line.")
					       : (null, $"Line {i + 1}: {code.Code} has no cost account, so it cannot price a bill line.");
			}
			resolved.Add(line with
			{
				ChargeCodeId = code.Id,
				AccountCode  = account,
				Description  = String.IsNullOrWhiteSpace(line.Description) ? code.Name : line.Description
			});
		}
		return (resolved, null);
	}

	/// <summary>
	/// The lines with every blank id filled with the next free "L" number and their
	/// descriptions trimmed. A line's id is what a payment targets, so ids must be unique.
	/// </summary>
	public static IReadOnlyList<DocumentLine> Numbered(IReadOnlyList<DocumentLine> lines)
	{
		// Existing ids are reserved first, so a generated id never collides with one a line
		// already has.
		HashSet<String> taken = lines.Select(l => l.Id).Where(id => id.Length > 0)
		                             .ToHashSet(StringComparer.Ordinal);
		Int32 next = 1;

		List<DocumentLine> numbered = new List<DocumentLine>(lines.Count);
		foreach (DocumentLine line in lines)
		{
			String id = line.Id;
			if (id.Length == 0)
			{
				// For existing ids L1 and L3 and two blank lines, the blanks get L2 and L4.
				while (taken.Contains($"L{next}"))
				{
					next++;
				}
				id = $"L{next}";
				// Adding the new id stops a later blank line from being given the same number.
				taken.Add(id);
			}
			numbered.Add(line with { Id = id, Description = line.Description.Trim() });
		}
		return numbered;
	}
}
