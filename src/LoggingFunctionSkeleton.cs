/*
 * Holds one source entry of a derived site file: site name, function name and role, resolved to a
 * matching tree object at construction.
 */
namespace DalleRex.DataBaseLibrary
{
	/// <summary>
	/// Used to describe a logging function in DerivedSites's initialization file.
	/// </summary>
	public class LoggingFunctionSkeleton
	{
		public string m_SiteName;
		public string m_Name;

		public enum eType
		{
			input,
			output,
			none
		}

		public eType m_eType;
		public DalleRex.CommonData.PWObject m_PWObject;
		
		public LoggingFunctionSkeleton(DataBase dataBase, string siteName, string name, eType eType) {
			m_SiteName = siteName;
			m_Name = name;
			m_eType = eType;
			// Searches the whole tree from the root and stays null when nothing matches, which
			// AddLinks then skips.
			m_PWObject = DerivedSiteSkeleton.FindLoggerFunctionNamed(dataBase.RootPWObject, m_SiteName, m_Name);
		}

		public override string ToString()
		{
			return (GetType().Name + " {" + m_SiteName + " " + m_Name + "}");
		}
	}
}
