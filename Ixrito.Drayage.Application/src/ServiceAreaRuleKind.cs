/*
 * Four ways a rule takes places into the study, and Exclude, which removes them.
 */
namespace Ixrito.Drayage.Application;

public enum ServiceAreaRuleKind
{
    Market,
    County,
    Radius,
    City,
    Exclude
}
