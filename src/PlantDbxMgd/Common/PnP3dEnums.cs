namespace Autodesk.ProcessPower.P3dProjectParts
{
    /// <summary>
    /// Note: The order of definition is important.   When daved to xml the value of the enum is written, so if you add anywhere excpet to the end
    /// then you will break data compatability.
    /// </summary>
    public enum RefCategory
    {
        Building,
        EquipmentItem,
        FloorLevel,
        GridLine,
        HorizontalSteel,
        VerticalSteel,
        Pipeline,
        Wall, 
        /// <summary>
        /// Misc has value 8, so a category added after it takes 9 and leaves every stored value
        /// unchanged.
        /// </summary>
        Misc
    }

    /// <summary>
    /// Values are implicit, 0 to 5 in declaration order, so Default is what an unset field holds.
    /// </summary>
    public enum RefCenterline
    {
        Default,
        DashedExisting,
        Centerline,
        Phantom,
        HiddenDotted,
        ShortCenterline
    }   
}
