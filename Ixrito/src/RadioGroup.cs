using System;
using System.Collections.Generic;

namespace Ixrito;

/// <summary>Mutual-exclusion set: at most one registered <see cref="RadioButton"/> is checked.</summary>
public class RadioGroup
{
    /// <summary>Currently checked member, or null.</summary>
    public RadioButton? Selected { get; private set; }

    /// <summary>Raised when the selection changes.</summary>
    public event Action<RadioButton?>? SelectionChanged;

    /// <summary>Checks <paramref name="button"/> and unchecks the other members.</summary>
    public void Select(RadioButton button)
    {
        // Re-selecting the current button still reapplies the checked states, but SelectionChanged
        // fires only on an actual change.
        bool changed = Selected != button;
        Selected = button;
        // Only the new button gets true, so at most one member ends up checked. SetChecked ignores
        // members whose state doesn't change.
        foreach (RadioButton member in Members) member.SetChecked(member == button);
        if (changed) SelectionChanged?.Invoke(button);
    }

    /// <summary>
    /// Kept up to date by RadioButton.Group; it is not meant to be edited directly.
    /// </summary>
    internal List<RadioButton> Members { get; } = new();
}
