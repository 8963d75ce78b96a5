/*
 * Lets the current domain find two named companion assemblies in the executable's folder.
 * Initialise records the folder, fills the name list and hooks AssemblyResolve. The handler then
 * loads a requested assembly when its simple name is in the list and its .dll exists in that
 * folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace FabricationCore
{
    public class ManagedAssemblyResolver
    {
        private static AppDomain m_currentDomain;
        private static bool m_init = false;
        private static string m_executablePath = null;
        private static List<string> m_assemblies;

        /// <summary>
        /// Setting this switch to false lets network connections use the operating system's default
        /// TLS versions.
        /// </summary>
        public static void InitTLS()
        {
            AppContext.SetSwitch("System.Net.DontEnableSystemDefaultTlsVersions", false);
        }

        /// <summary>
        /// Returns the current flag even when the path is rejected or an exception is swallowed. A
        /// failed later call therefore still reports true after an earlier success.
        /// </summary>
        public static bool Initialise(string executablePath)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(executablePath) && Directory.Exists(executablePath))
                {
                    m_executablePath = executablePath;

                    m_currentDomain = AppDomain.CurrentDomain;

                    if (m_currentDomain != null)
                    {
                        PopulateAssemblies();
                        m_currentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEventHandler);
                        m_init = true;
                    }
                }
            }
            catch (Exception)
            {}

            return m_init;
        }

        public static void UnInitialise()
        {
            if (m_currentDomain != null)
            {
                m_currentDomain.AssemblyResolve -= new ResolveEventHandler(ResolveEventHandler);
                m_init = false;
            }
        }

        public static bool IsInitialised()
        {
            return m_init;
        }

        /// <summary>
        /// The requested display name is cut at its first comma. For example, 'FabricationCoreDB,
        /// Culture=neutral, PublicKeyToken=null' gives 'FabricationCoreDB', which is looked up as
        /// FabricationCoreDB.dll in the executable folder. Returning null leaves the runtime to
        /// report the load failure.
        /// </summary>
        public static Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
        {
            string filepath = null;
            string[] name_version = args.Name.Split(',');
            string name = name_version[0];

            bool assemblyFound = false;

            foreach (string assembly in m_assemblies)
            {
                if (assembly.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    assemblyFound = true;
                    break;
                }
            }

            if (assemblyFound)
            {
                filepath = Path.Combine(m_executablePath, name + ".dll");

                if (File.Exists(filepath))
                {
                    return Assembly.LoadFrom(filepath);
                }
            }

            return null;
        }

        private static void PopulateAssemblies()
        {
            m_assemblies = new List<string>();
            m_assemblies.Add("FabricationCoreDB");
            m_assemblies.Add("FabricationCoreUI");
        }
    }
}
