namespace DalleRex.DataBaseLibrary.DynamicGroups
{
    /// <summary>
    /// How a statement is joined with another statement
    /// </summary>
    public enum BasicOperationType
    {
        None = 0,
        And = 1,
        Or = 2,
        Not = 3,
        OpenBrace = 4,
        CloseBrace = 5,
    }

    /// <summary>
    /// Fields a statement can test
    /// </summary>
    public enum FieldType
    {
        SiteName = 0,
        SiteID = 1,
        LoggerType = 2,
        PhoneNumber = 3,
        SerialNumber = 4,
        Notes = 5,
    }

    /// <summary>
    /// Operations a statement can run on a field value
    /// </summary>
    public enum OperationType
    {
        Equals = 0,
        Contains = 1,
        StartsWith = 2,
        EndsWith = 3,
        IsEmpty = 4,
    }
}
