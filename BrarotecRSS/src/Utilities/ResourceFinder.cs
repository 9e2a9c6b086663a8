using System.Reflection;
using System.Resources;

namespace Rds.Utilities
{
    /// <summary>
    /// Holds the ResourceManager for the app's string resources, set up once at start.
    /// </summary>
    public static class ResourceFinder
    {
        private static ResourceManager rmResources;

        public static void Initialize(string sBaseName, Assembly aAssembly)
        {
            rmResources = new ResourceManager(sBaseName, aAssembly);
        }
    }
}
