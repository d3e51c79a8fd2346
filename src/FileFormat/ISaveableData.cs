namespace DalleRex.DataBaseLibrary.FileFormat
{
    /// <summary>
    /// An object the database stores as &lt;site&gt;/&lt;FullDescription&gt;.log.xml with XmlSerializer.
    /// </summary>
    public interface ISaveableData
    {
        /// <summary>Site the object belongs to; "" lets the database make a new site for it.</summary>
        string SiteName { get; set; }

        /// <summary>Description used as the node and file name.</summary>
        string FullDescription { get; }

        /// <summary>Type given to the XmlSerializer that writes and reads the object.</summary>
        System.Type Type { get; }
    }
}
