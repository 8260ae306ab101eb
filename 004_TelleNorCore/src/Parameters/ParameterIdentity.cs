/*
 * An immutable pair of a parameter key and its source string.
 */
namespace TelleNor.Core.Parameters;

public sealed class ParameterIdentity
{
    public ParameterIdentity(string key, string source)
    {
        Key = key;
        Source = source;
    }

    public string Key { get; }
    public string Source { get; }
}
