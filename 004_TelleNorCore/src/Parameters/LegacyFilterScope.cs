namespace TelleNor.Core.Parameters;

/// <summary>Which side of a parameter is joined into "type | instance"; Both is the default.</summary>
public enum LegacyFilterScope
{
    Both,
    Type,
    Instance,
}
