/*
 * Immutable record that groups a named category's module names with its setting definitions; the
 * constructor only stores the three values it receives.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Ixrito.Settings;

public sealed record SettingsCategory
{
	public string Name { get; init; }

	public IReadOnlyList<string> Modules { get; init; }

	public IReadOnlyList<SettingDefinition> Settings { get; init; }

	public SettingsCategory(string Name, IReadOnlyList<string> Modules, IReadOnlyList<SettingDefinition> Settings)
	{
		this.Name = Name;
		this.Modules = Modules;
		this.Settings = Settings;
	}
}
