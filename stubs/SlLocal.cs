// STAND-IN: replaces the hardware protection key library (SlLocal), which cannot be had here.
// It always refuses: no key is present, so every licence check fails and the program writes
// WLine.key and closes, as it does on a machine without the key.
public static class SlLocal
{
    /// <summary>System value that goes into WLine.key; 0 as no key is attached.</summary>
    public static ulong GetCSysInfo() => 0;

    /// <summary>Key check: never 1 (accepted).</summary>
    public static byte GetLockInfo(ulong key) => 0;

    /// <summary>Licence data check: never 1 (accepted).</summary>
    public static byte GetLockData(ulong lic) => 0;
}
