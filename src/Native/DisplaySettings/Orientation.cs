namespace Native.DisplaySettings
{
    /// <summary>
    /// The DEVMODE display orientation numbers.
    /// </summary>
    internal enum Orientation
    {
        Default = 0,
        Rotate90 = 1,
        Rotate180 = 2,
        Rotate270 = 3
    }
}
