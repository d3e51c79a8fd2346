namespace DalleRex.CommonData
{
    /// <summary>
    /// Type of a node of the database tree. The order matters: the code compares types.
    /// Root is below everything; the types in (Sites, Site] are the ones FileStructure.xml
    /// keeps; the types above Directory live in a site folder (only a site makes one);
    /// the types above Site are the files of a site.
    /// The names are used as FileStructure.xml element names.
    /// </summary>
    public enum ObjectType
    {
        Root,
        Sites,
        Group,
        SubGroup,
        Directory,
        Site,
        Setup,
        LoggingFunction,
        Event
    }
}
