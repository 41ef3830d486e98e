// Stand-in for the loader library: caches the loadable types of assemblies by name, and loads the
// plugin assemblies found in the Plugins folder beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Rug.Loading
{
    public class LoadContext
    {
        public IReporter Reporter { get; }

        public LoadContext(IReporter reporter)
        {
            this.Reporter = reporter;
        }
    }

    public static class Loader
    {
        private static readonly Dictionary<string, Type> loadables = new Dictionary<string, Type>();

        /// <summary>
        /// A loadable type is a public class that can be made without arguments.
        /// </summary>
        public static void CacheLoadables(Assembly assembly)
        {
            lock (loadables)
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.IsClass && type.IsAbstract == false && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        loadables[type.FullName] = type;
                    }
                }
            }
        }
    }

    public static class PluginLoader
    {
        public static void LoadPlugins(LoadContext context)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Plugins");

            if (Directory.Exists(folder) == false)
            {
                return;
            }

            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    Loader.CacheLoadables(Assembly.LoadFrom(file));
                    context.Reporter.OnInfo(ReportType.Detail, "Loaded plugin " + Path.GetFileName(file));
                }
                catch (Exception ex)
                {
                    context.Reporter.OnException("Could not load plugin " + file, ex);
                }
            }
        }
    }
}
