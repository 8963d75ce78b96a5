using System;
using System.IO;
using FabricationAddin.Exceptions;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;

namespace FabricationAddin
{
    public class ManagedAddInManager
    {
        private static List<AddIn> mAddinFiles;
        private static bool mAddinsLoaded;

        public static bool Exists(String startupdir)
        {
            bool returnvalue = false;

            if (File.Exists(startupdir + "AddinManager.dll"))
            {
                returnvalue = true;

            }

            bool result = returnvalue;
            return result;
        }

        public static bool Load(ref Dictionary<AddIn, Exception> loadExceptions)
        {
            bool result = false;
            string extension = null;
            string version = "2027\0";
            string versionTrimmed = version.Replace("\0", string.Empty);
            string versionFolder = Path.Combine("Autodesk", "Fabrication", "Addins", versionTrimmed);
            string userLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), versionFolder);
            string allUsersLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), versionFolder);
            string versionExtension = null;
            FileInfo extractedFiles = null;
            FileInfo[] Files = null;
            FileInfo file = null;
            int idx1 = 0;
            List<String> AddinFiles = null;
            DirectoryInfo di = null;
            DirectoryInfo Updates = null;
            AddIn addInFile = null;
            int Count = 0;
            Exception ex = null;

            mAddinsLoaded = false;

            versionExtension = "*.addin";
            extension = versionExtension;

            mAddinFiles = new List<AddIn>();
            AddinFiles = new List<string>();

            Updates = new DirectoryInfo(userLocation);

            if (Updates.Exists)
            {
                Files = Updates.GetFiles(extension);

                for (idx1 = 0; idx1 <= (Files.Length - 1); idx1++)
                {
                    extractedFiles = Files[idx1];
                    AddinFiles.Add(extractedFiles.FullName);
                }
            }

            di = new DirectoryInfo(allUsersLocation);

            if (di.Exists)
            {
                Files = di.GetFiles(extension);

                for (idx1 = 0; idx1 <= (Files.Length - 1); idx1++)
                {
                    file = Files[idx1];
                    AddinFiles.Add(file.FullName);
                }
            }
            
            for (Count = 0; Count < AddinFiles.Count; Count++)
            {
                try
                {
                    addInFile = ExtractAddinInfo(AddinFiles[Count]);
                }
                catch (XmlException)
                {
                    addInFile = null;
                }

                if (addInFile != null)
                {
                    ex = null;
                    if (RunAddinHealthCheck(addInFile, ref ex))
                    {
                        mAddinFiles.Add(addInFile);
                    }
                    else
                    {
                        if (loadExceptions == null)
                        {
                            loadExceptions = new Dictionary<AddIn, Exception>();
                        }

                        loadExceptions.Add(addInFile, ex);
                    }
                }
            }
            
            if (mAddinFiles.Count > 0)
            {
                mAddinsLoaded = true;
            }
            else
            {
                mAddinsLoaded = false;
            }

            result = mAddinsLoaded;
            return result;
        }

        public static List<String> Enumerate()
        {
            List<String> result = null;
            AddIn file;

            result = null;
            if (mAddinFiles.Count > 0)
            {
                result = new List<string>();

                foreach (AddIn file_loopVariable in mAddinFiles)
                {
                    file = file_loopVariable;
                    result.Add(file.Name);
                }
            }
            
            List<String> result1 = result;
            return result1;
        }

        public static List<String> EnumerateAssembly()
        {
            List<String> result = null;
            AddIn file;

            result = null;
            if (mAddinFiles.Count > 0)
            {
                result = new List<string>();

                foreach (AddIn file_loopVariable in mAddinFiles)
                {
                    file = file_loopVariable;
                    result.Add(file.AssemblyFile);
                }
            }

            List<String> result1 = result;
            return result1;
        }

        public static bool Execute(int which, ref Exception returnException)
        {
            bool result = false;
            AddIn file = null;

            if (which < 0 || which >= mAddinFiles.Count)
            {
                result = false;
            }
            else
            {
                file = mAddinFiles[which];
                result = file.AddinApplication.Execute(ref returnException);
            }

            bool result1 = result;
            return result1;
        }

        public static int Execute(int which)
        {
            Exception ex = null;
            int result = 0;

            AppDomain.CurrentDomain.UnhandledException += AddinExceptionHandler.AddinAppDomain_UnhandledException;
            try
            {
                ex = null;

                if ((Execute(which, ref ex)))
                {
                    result = 1;
                }
                else
                {
                    result = 0;
                }

                if (ex != null)
                {
                    if ((ex.InnerException != null) & (ex.GetType() == typeof(System.Reflection.TargetInvocationException)))
                    {
                        ex = ex.InnerException;
                    }
                    
                    ThrowExceptionMessage(ex, FindAddinFile(which), FabricationAddinExceptionType.Execute);
                }
                else
                {
                    Terminate(which);
                }
            }
            finally
            {
                AppDomain.CurrentDomain.UnhandledException -= AddinExceptionHandler.AddinAppDomain_UnhandledException;
            }
            return result;
        }


        public static void UnloadAddin(int which)
        {
            AddIn file = null;

            file = mAddinFiles[which];
        }

        public static void UnloadAllAddins()
        {
            AddinApplication addinapp;
            AddIn file;

            if (mAddinFiles != null)
            {
                foreach (AddIn file_loopVariable in mAddinFiles)
                {
                    file = file_loopVariable;
                    addinapp = file.AddinApplication;

                    if (addinapp != null)
                    {
                        addinapp.Dispose();
                    }
                }
            }
        }

        public static void Terminate(int which)
        {
            AddIn file = null;

            if (which >= mAddinFiles.Count || which < 0)
            {
                return;
            }

            file = mAddinFiles[which];

            file.AddinApplication.Terminate();
        }

        public static int LocateAddin(string addinId)
        {
            int result = 0;
            int i = 0;

            result = -1;
            for (i = 0; i < mAddinFiles.Count; i++)
            {
                if (mAddinFiles[i].AddinId == addinId)
                {
                    result = i;
                    break;
                }
            }

            int result1 = result;
            return result1;
        }

        public static AddIn FindAddinFile(int which)
        {
            AddIn result = null;

            if (which >= mAddinFiles.Count || which < 0)
            {
                result = null;
            }
            else
            {
                result = mAddinFiles[which];
            }
            
            AddIn result1 = result;
            return result1;
        }

        static void ThrowExceptionMessage(Exception ex, AddIn addin, FabricationAddinExceptionType exType)
        {
            string exceptionStateString = null;
            Form topForm = null;

            exceptionStateString = null;

            switch (exType)
            {
                case FabricationAddinExceptionType.Loading:
                    exceptionStateString = "Loading";
                    break;
                case FabricationAddinExceptionType.Execute:
                    exceptionStateString = "Execute";
                    break;
                case FabricationAddinExceptionType.Unknown:
                    exceptionStateString = "Unknown";
                    break;
                default:
                    exceptionStateString = "Unknown";
                    break;
            }

            topForm = new Form();

            topForm.TopMost = true;
            MessageBox.Show(topForm, "Addin: " + addin.Name + "\nPath: " + addin.AssemblyFile + "\nVendor: " + addin.VendorDescription + "\nClassName: " + addin.FullClassName + "\nException Type:" + ex.GetType().Name + "\nDetails: " + ex.Message, "Addin " + exceptionStateString + " Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            topForm.Dispose();
        }

        static bool RunAddinHealthCheck(AddIn addin, ref Exception returnException)
        {
            bool result = false;
            Exception ex = null;

            try
            {
                if (CheckAddinAssemblyExists(addin, ref returnException) == true && CheckAddinId(addin, ref returnException) == true && CheckAddinAssemblyStructure(addin, ref returnException) == true)
                {
                    result = true;
                }
            }
            catch (Exception exception1)
            {
                ex = exception1;
                returnException = ex;
            }

            bool result1 = result;
            return result1;
        }

        static bool CheckAddinId(AddIn addin, ref Exception returnException)
        {
            bool result = false;
            AddIn file;

            result = true;

            foreach (AddIn file_loopVariable in mAddinFiles)
            {
                file = file_loopVariable;

                if (file.AddinId == addin.AddinId)
                {
                    result = false;
                    returnException = new FabricationAPIDuplicateIDException("AddinID must be Unique");
                    break;
                }
            }

            bool result1 = result;
            return result1;
        }

        static bool CheckAddinAssemblyExists(AddIn addin, ref Exception returnException)
        {
            bool result = false;

            if (File.Exists(addin.AssemblyFile) == true)
            {
                result = true;
            }
            else
            {
                returnException = new FileNotFoundException("Addin assembly file not found");
            }

            bool result1 = result;
            return result1;
        }

        static AddIn ExtractAddinInfo(string addinFilePath)
        {
            AddIn addin = null;
            bool isExternalAddin = false;
            string name = null;
            string assembly = null;
            string fullClassName = null;
            string addinId = null;
            string vendorId = null;
            string vendorDescription = null;
            XmlReaderSettings mxrSettings = null;
            bool assemblyIsSet = false;
            bool fullClassImplementsExtApplication = false;
            
            name = string.Empty;
            assembly = string.Empty;
            fullClassName = string.Empty;
            addinId = string.Empty;
            vendorId = string.Empty;
            vendorDescription = string.Empty;

            mxrSettings = new XmlReaderSettings();
            mxrSettings.IgnoreWhitespace = true;
            mxrSettings.IgnoreComments = true;

            using XmlReader xmlReader = XmlReader.Create(addinFilePath, mxrSettings);

            while (xmlReader.Read() == true)
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:

                        if (string.Compare(xmlReader.GetAttribute("Type"), "InternalApplication", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            isExternalAddin = true;
                            break;
                        }
                        

                        var compareResultsName = string.Compare(xmlReader.Name, "Name", System.StringComparison.OrdinalIgnoreCase);

                        if (compareResultsName == 0)
                        {
                            name = xmlReader.ReadString();
                            break;
                        }

                        var compareResultsAssembly = string.Compare(xmlReader.Name, "Assembly", System.StringComparison.OrdinalIgnoreCase);

                        if (compareResultsAssembly == 0)
                        {
                            assembly = xmlReader.ReadString();
                            assemblyIsSet = true;
                            break;
                        }

                        var compareResultsFullClass = string.Compare(xmlReader.Name, "FullClassName", System.StringComparison.OrdinalIgnoreCase);

                        if (compareResultsFullClass == 0)
                        {
                            fullClassName = xmlReader.ReadString();
                            fullClassImplementsExtApplication = true;
                            break;
                        }

                        var compareResultsAddIn = string.Compare(xmlReader.Name, "AddInId", System.StringComparison.OrdinalIgnoreCase);

                        if (compareResultsAddIn == 0)
                        {
                            addinId = xmlReader.ReadString();
                            break;
                        }

                        var compareResultsVendorId = string.Compare(xmlReader.Name, "VendorId", System.StringComparison.OrdinalIgnoreCase);

                        if (compareResultsVendorId == 0)
                        {
                            vendorId = xmlReader.ReadString();
                            break;
                        }

                        var compareResultsVendorDesc = string.Compare(xmlReader.Name, "VendorDescription", System.StringComparison.OrdinalIgnoreCase);

                        if (compareResultsVendorDesc == 0)
                        {
                            vendorDescription = xmlReader.ReadString();
                            break;
                        }

                        break;
                    default:

                        break;
                }

                if (isExternalAddin == true)
                    break;

            }

            if (assemblyIsSet && fullClassImplementsExtApplication && !isExternalAddin)
            {
                addin = new AddIn();
                addin.Name = name;

                //if there isn't a directory set for the addin, then use the same directory as the
                //addin file.
                if (Path.GetDirectoryName(assembly) == string.Empty)
                {
                    addin.AssemblyFile = Path.Combine(Path.GetDirectoryName(addinFilePath), assembly);
                }
                else
                {
                    addin.AssemblyFile = assembly;
                }

                addin.FullClassName = fullClassName;
                addin.AddinId = addinId;
                addin.VendorId = vendorId;
                addin.VendorDescription = vendorDescription;
            }

            AddIn result = addin;
            return result;
        }

        static bool CheckAddinAssemblyStructure(AddIn addin, ref Exception returnException)
        {
            bool result = false;
            AppDomain domain = null;
            AddinApplication application = null;
            Exception ex = null;
            Type t = null;
            object[] os = null;

            os = null;
            application = null;
            ex = null;
            result = false;
            domain = null;
            domain = AppDomain.CurrentDomain;
            try
            {
                t = typeof(AddinApplication);
                os = new object[2];
                os[0] = addin.AssemblyFile;
                os[1] = addin.FullClassName;
                application = ((AddinApplication)domain.CreateInstanceAndUnwrap("AddinManager", t.FullName, true, System.Reflection.BindingFlags.Default, null, os, null, null));

                if (application != null && application.InspectAssembly(ref returnException))
                {
                    addin.AddinApplication = application;
                    addin.AddinAppDomain = domain;
                    result = true;
                }
            }
            catch (Exception exception1)
            {
                ex = exception1;
                returnException = ex;
            }

            bool result1 = result;
            return result1;
        }

        public static bool AddinsLoaded()
        {
            bool result = mAddinsLoaded;
            return result;
        }

        public static void RemoveAddin(int which)
        {
            AddIn addin = null;

            if (which >= mAddinFiles.Count || which < 0)
            {
                return;
            }

            addin = mAddinFiles[which];

            if (addin != null)
            {
                mAddinFiles.RemoveAt(which);
            }
        }

        public static int AddinCount()
        {
            int result = 0;
            if (mAddinFiles != null)
            {
                result = mAddinFiles.Count;
            }
            else
            {
                result = 0;
            }

            int result1 = result;
            return result1;
        }
    }
}
