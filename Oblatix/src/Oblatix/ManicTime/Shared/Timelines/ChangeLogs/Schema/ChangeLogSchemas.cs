namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>The name and version of a change log schema, e.g. "ManicTime/Tags" version "1".</summary>
public record ChangeLogSchemaType(string Name, string Version);

/// <summary>The schema of a timeline's change log; BaseType names the schema it extends, if any.</summary>
public record ChangeLogSchema(ChangeLogSchemaType Type, ChangeLogSchemaType? BaseType = null);

/// <summary>The schemas of the built-in timeline types.</summary>
public static class ChangeLogSchemas
{
	public static ChangeLogSchema Application { get; } = Create("ManicTime/Applications");
	public static ChangeLogSchema Document { get; } = Create("ManicTime/Documents");
	public static ChangeLogSchema ComputerUsage { get; } = Create("ManicTime/ComputerUsage");
	public static ChangeLogSchema Tag { get; } = Create("ManicTime/Tags");
	public static ChangeLogSchema AutoTag { get; } = Create("ManicTime/AutoTags");

	/// <summary>A version 1 schema of that name.</summary>
	public static ChangeLogSchema Create(string name) => new(new ChangeLogSchemaType(name, "1"));
}
