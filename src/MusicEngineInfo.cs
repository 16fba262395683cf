/*
 * Holds one engine's name, symbol prefix, version text, ABI number and self-test outcome as
 * read-only values set once by the constructor.
 */
namespace JalveTor.WinUI;

/// <summary>One music engine inside the combined reference HOST.</summary>
public sealed class MusicEngineInfo
{
    public string Name { get; }
    public string Prefix { get; }
    public string Version { get; }
    public int AbiVersion { get; }
    public bool SelfTest { get; }

    public MusicEngineInfo(string name, string prefix, string version, int abi, bool selfTest)
    {
        Name = name;
        Prefix = prefix;
        Version = version;
        AbiVersion = abi;
        SelfTest = selfTest;
    }
}
