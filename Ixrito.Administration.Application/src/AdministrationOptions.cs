/*
 * Immutable options record holding only the administration edition.
 */
namespace Ixrito.Administration.Application;

public sealed record AdministrationOptions(AdministrationEdition Edition);
