namespace Ixrito.Drayage.Application;

/// <summary>
/// A terminal from the catalogue as the screen draws it: the terminal itself, and whether
/// the port it belongs to already has it on its list.
/// </summary>
/// <param name="InList">True when that terminal is already on that port's list.</param>
/// <param name="AddsPort">
/// True when adding this terminal would also add the port it belongs to.
/// </param>
public sealed record CatalogueTerminalRow(CatalogueTerminal Entry, bool InList, bool AddsPort);
