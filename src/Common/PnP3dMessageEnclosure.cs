namespace Autodesk.ProcessPower.P3dProjectParts
{
    /// <summary>
    /// This is used in createing reference tags.  IT has been made available in this DLL so all reference tags created by this DLL, use the same
    /// enclosure definitions
    /// </summary>
    public enum MessageEnclosure
    {
        /// <summary>
        /// NoEnclosure has value 0, so it is the default value of any MessageEnclosure field that
        /// is never assigned.
        /// </summary>
        NoEnclosure         = 0, // No rendering - must be first.
        DiamondEndedBox     = 1,
        RoundEndedBox       = 2,
        RectangularBox      = 3,
        Circular            = 4,
        Triangular          = 5,
        DiamondShaped       = 6,
        DoubleCircle         = 7,
        Ellipse             = 8,
    }
}
