using System.Reflection;
using System.Resources;

namespace DalleRex.CommonLib
{
    /// <summary>
    /// Reads the string resources of another assembly, such as "DalleRex.CommonData.language".
    /// </summary>
    public class ResourceManagerEx : ResourceManager
    {
        public ResourceManagerEx(string a_strBaseName, Assembly a_objAssembly)
            : base(a_strBaseName, a_objAssembly)
        {
        }
    }
}
