namespace Ixrito.Accounting.Application.Parties;

/// <summary>
/// Lists party states: active or inactive.
/// </summary>
public enum PartyStatus
{
	Active,
	Inactive
}
