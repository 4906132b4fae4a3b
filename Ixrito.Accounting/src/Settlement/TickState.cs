/*
 * Three states, of which Untouched is the default, zero value.
 */
namespace Ixrito.Accounting.Settlement;


public enum TickState
{
   Untouched,
   PartTaken,
   Whole
}
