/*
 * Finds add-in manifests in the per-user and all-users application data folders, parses and checks
 * each one, and keeps the accepted add-ins in a static list whose positions serve as add-in
 * indices. Load must run before the other list members, because they use the list it creates.
 * Execute runs an add-in by index, shows a dialog when it fails and calls Terminate only when it
 * succeeds. Rejected add-ins are reported to the caller through a dictionary of exceptions rather
 * than thrown.
 */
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
        /// <summary>
        /// Accepted add-ins in acceptance order. A position here is the 'which' index taken by
        /// Execute, Terminate, FindAddinFile and RemoveAddin.
        /// </summary>
        private static List<AddIn> mAddinFiles;
        private static bool mAddinsLoaded;

        /// <summary>
        /// The directory is joined by plain concatenation, so it must end with a separator: 'bin\'
        /// finds 'bin\AddinManager.dll', but 'bin' looks for 'binAddinManager.dll'.
        /// </summary>
        public static bool Exists(String startupdir)
        {
            bool returnvalue = false;

            if (File.Exists(startupdir + "AddinManager.dll"))
            {
                returnvalue = true;

            }

            return returnvalue;
        }

        /// <summary>
        /// Rebuilds the list from scratch on every call. The dictionary is created only at the
        /// first rejection, so it stays null when nothing is rejected. Manifests that are not
        /// well-formed XML, or that describe no loadable add-in, are skipped without an entry.
        /// </summary>
        public static bool Load(ref Dictionary<AddIn, Exception> loadExceptions)
        {
            string extension = null;
            string version = "2027";
            // Both search locations use this same relative path, one under the roaming per-user
            // data root and one under the machine-wide data root.
            string versionFolder = Path.Combine("Autodesk", "Fabrication", "Addins", version);
            string userLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), versionFolder);
            string allUsersLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), versionFolder);
            FileInfo[] Files = null;
            int idx1 = 0;
            List<String> manifestPaths = null;
            DirectoryInfo allUsersFolder = null;
            DirectoryInfo userFolder = null;
            AddIn addInFile = null;
            int Count = 0;
            Exception ex = null;

            mAddinsLoaded = false;

            extension = "*.addin";

            mAddinFiles = new List<AddIn>();
            manifestPaths = new List<string>();

            // The user folder is scanned before the all-users folder, and the duplicate-ID check
            // keeps the first add-in seen. A user manifest therefore wins over an all-users
            // manifest with the same ID.
            userFolder = new DirectoryInfo(userLocation);

            if (userFolder.Exists)
            {
                Files = userFolder.GetFiles(extension);

                for (idx1 = 0; idx1 <= (Files.Length - 1); idx1++)
                {
                    manifestPaths.Add(Files[idx1].FullName);
                }
            }

            allUsersFolder = new DirectoryInfo(allUsersLocation);

            if (allUsersFolder.Exists)
            {
                Files = allUsersFolder.GetFiles(extension);

                for (idx1 = 0; idx1 <= (Files.Length - 1); idx1++)
                {
                    manifestPaths.Add(Files[idx1].FullName);
                }
            }
            
            for (Count = 0; Count < manifestPaths.Count; Count++)
            {
                try
                {
                    // Only XmlException is caught here; any other exception from reading a
                    // manifest leaves Load.
                    addInFile = ExtractAddinInfo(manifestPaths[Count]);
                }
                catch (XmlException)
                {
                    addInFile = null;
                }

                if (addInFile != null)
                {
                    // Reset so that an error from the previous manifest is not attributed to this
                    // one.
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

                        // Each AddIn is a new object and the class keeps reference equality, so
                        // this Add cannot hit an existing key.
                        loadExceptions.Add(addInFile, ex);
                    }
                }
            }
            
            // True exactly when at least one add-in passed its checks, however many others were
            // rejected.
            if (mAddinFiles.Count > 0)
            {
                mAddinsLoaded = true;
            }
            else
            {
                mAddinsLoaded = false;
            }

            return mAddinsLoaded;
        }

        /// <summary>
        /// Returns names in index order, or null rather than an empty list when nothing is loaded.
        /// </summary>
        public static List<String> Enumerate()
        {
            List<String> result = null;

            if (mAddinFiles.Count > 0)
            {
                result = new List<string>();

                foreach (AddIn file in mAddinFiles)
                {
                    result.Add(file.Name);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Follows the same order and null rule as Enumerate, listing each add-in's resolved
        /// assembly path.
        /// </summary>
        public static List<String> EnumerateAssembly()
        {
            List<String> result = null;

            if (mAddinFiles.Count > 0)
            {
                result = new List<string>();

                foreach (AddIn file in mAddinFiles)
                {
                    result.Add(file.AssemblyFile);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks the index first: an out-of-range value returns false and leaves the exception
        /// untouched. Every listed add-in has an AddinApplication, because add-ins are only listed
        /// after the structure check sets it.
        /// </summary>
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

            return result;
        }

        /// <summary>
        /// Returns 1 on success and 0 otherwise. The unhandled-exception handler is attached only
        /// for the duration of the call, and the finally block detaches it even if the dialog or
        /// Terminate throws. With an invalid index, Execute reports failure without an exception,
        /// so no dialog appears and Terminate returns at its own range check.
        /// </summary>
        public static int Execute(int which)
        {
            Exception ex = null;
            int result = 0;

            AppDomain.CurrentDomain.UnhandledException += AddinExceptionHandler.AddinAppDomain_UnhandledException;
            try
            {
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
                    // Reflection wraps what the add-in threw. Unwrapping shows the add-in's own
                    // exception type and message instead of the generic invocation wrapper.
                    if ((ex.InnerException != null) & (ex.GetType() == typeof(System.Reflection.TargetInvocationException)))
                    {
                        ex = ex.InnerException;
                    }
                    
                    ThrowExceptionMessage(ex, FindAddinFile(which), FabricationAddinExceptionType.Execute);
                }
                else
                {
                    // Terminate runs only after a clean Execute, so a failed add-in gets no
                    // Terminate call.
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

        /// <summary>
        /// Disposes each loaded application but keeps the list and the loaded flag, so indices
        /// still refer to the same entries afterwards. It can be called before Load, because a null
        /// list is skipped.
        /// </summary>
        public static void UnloadAllAddins()
        {
            AddinApplication addinapp;

            if (mAddinFiles != null)
            {
                foreach (AddIn file in mAddinFiles)
                {
                    addinapp = file.AddinApplication;

                    if (addinapp != null)
                    {
                        addinapp.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored silently. Exceptions from the add-in's Terminate
        /// propagate to the caller.
        /// </summary>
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

        /// <summary>
        /// Linear search for the first add-in whose ID matches exactly (ordinal and
        /// case-sensitive); returns -1 when none does.
        /// </summary>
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

            return result;
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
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
            
            return result;
        }

        /// <summary>
        /// Reports the failure in a modal warning dialog and then returns; it does not throw. The
        /// add-in must be non-null, since its fields are read for the text.
        /// </summary>
        static void ThrowExceptionMessage(Exception ex, AddIn addin, FabricationAddinExceptionType exType)
        {
            string exceptionStateString = null;
            Form topForm = null;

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

            // A topmost form that is never shown serves as the dialog's owner, so the message box
            // appears above other windows. The form is disposed once the user closes the box.
            topForm = new Form();

            topForm.TopMost = true;
            MessageBox.Show(topForm, "Addin: " + addin.Name + "\nPath: " + addin.AssemblyFile + "\nVendor: " + addin.VendorDescription + "\nClassName: " + addin.FullClassName + "\nException Type:" + ex.GetType().Name + "\nDetails: " + ex.Message, "Addin " + exceptionStateString + " Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            topForm.Dispose();
        }

        /// <summary>
        /// The &amp;&amp; chain runs the checks in order and stops at the first failure. The
        /// assembly is therefore loaded only when the file exists and the ID is not yet taken, and
        /// the exception returned comes from the check that failed.
        /// </summary>
        static bool RunAddinHealthCheck(AddIn addin, ref Exception returnException)
        {
            bool result = false;

            try
            {
                if (CheckAddinAssemblyExists(addin, ref returnException) == true && CheckAddinId(addin, ref returnException) == true && CheckAddinAssemblyStructure(addin, ref returnException) == true)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                returnException = ex;
            }

            return result;
        }

        /// <summary>
        /// Compares only against add-ins already accepted in this load. Of two manifests sharing an
        /// ID, the first is kept and the second is rejected.
        /// </summary>
        static bool CheckAddinId(AddIn addin, ref Exception returnException)
        {
            bool result = false;

            result = true;

            foreach (AddIn file in mAddinFiles)
            {
                if (file.AddinId == addin.AddinId)
                {
                    result = false;
                    returnException = new FabricationAPIDuplicateIDException("AddinID must be Unique");
                    break;
                }
            }

            return result;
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

            return result;
        }

        /// <summary>
        /// Reads the manifest as a flat stream of elements, matching names case-insensitively at
        /// any nesting depth, so a later element with the same name overwrites an earlier one.
        /// Returns null when Assembly or FullClassName never appears, or when any element marks the
        /// file as an internal application. Fields that never appear default to empty strings.
        /// </summary>
        static AddIn ExtractAddinInfo(string addinFilePath)
        {
            AddIn addin = null;
            bool isInternalApplication = false;
            string name = null;
            string assembly = null;
            string fullClassName = null;
            string addinId = null;
            string vendorId = null;
            string vendorDescription = null;
            XmlReaderSettings readerSettings = null;
            bool assemblyIsSet = false;
            bool fullClassNameIsSet = false;
            
            name = string.Empty;
            assembly = string.Empty;
            fullClassName = string.Empty;
            addinId = string.Empty;
            vendorId = string.Empty;
            vendorDescription = string.Empty;

            readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;
            readerSettings.IgnoreComments = true;

            using XmlReader xmlReader = XmlReader.Create(addinFilePath, readerSettings);

            while (xmlReader.Read() == true)
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:

                        // The Type attribute is tested on every element before its name, and a
                        // match ends reading through the check after the switch.
                        if (string.Compare(xmlReader.GetAttribute("Type"), "InternalApplication", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            isInternalApplication = true;
                            break;
                        }
                        

                        // Each break in this case leaves only the switch. The loop ends either at
                        // the end of the document or through the internal-application check below.
                        if (string.Compare(xmlReader.Name, "Name", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            name = xmlReader.ReadString();
                            break;
                        }

                        if (string.Compare(xmlReader.Name, "Assembly", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            assembly = xmlReader.ReadString();
                            assemblyIsSet = true;
                            break;
                        }

                        if (string.Compare(xmlReader.Name, "FullClassName", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fullClassName = xmlReader.ReadString();
                            fullClassNameIsSet = true;
                            break;
                        }

                        if (string.Compare(xmlReader.Name, "AddInId", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            addinId = xmlReader.ReadString();
                            break;
                        }

                        if (string.Compare(xmlReader.Name, "VendorId", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            vendorId = xmlReader.ReadString();
                            break;
                        }

                        if (string.Compare(xmlReader.Name, "VendorDescription", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            vendorDescription = xmlReader.ReadString();
                            break;
                        }

                        break;
                    default:

                        break;
                }

                if (isInternalApplication == true)
                    break;

            }

            // Only presence is tested here, so an element with empty text still sets its flag.
            if (assemblyIsSet && fullClassNameIsSet && !isInternalApplication)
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
                    // A value with any directory part, such as 'lib\Tool.dll', is kept as written.
                    // A relative one is then resolved against the process's current directory, not
                    // the manifest's folder.
                    addin.AssemblyFile = assembly;
                }

                addin.FullClassName = fullClassName;
                addin.AddinId = addinId;
                addin.VendorId = vendorId;
                addin.VendorDescription = vendorDescription;
            }

            return addin;
        }

        /// <summary>
        /// Creates the AddinApplication through the current domain from the assembly named
        /// AddinManager, the same file Exists looks for, so the add-in assembly loads into the
        /// host's own domain. The add-in keeps the application only if inspection succeeds;
        /// otherwise the returned exception says why.
        /// </summary>
        static bool CheckAddinAssemblyStructure(AddIn addin, ref Exception returnException)
        {
            bool result = false;
            AppDomain domain = AppDomain.CurrentDomain;
            AddinApplication application = null;
            object[] constructorArgs = null;

            try
            {
                constructorArgs = new object[2];
                constructorArgs[0] = addin.AssemblyFile;
                constructorArgs[1] = addin.FullClassName;
                application = (AddinApplication)domain.CreateInstanceAndUnwrap("AddinManager", typeof(AddinApplication).FullName, true, System.Reflection.BindingFlags.Default, null, constructorArgs, null, null);

                if (application != null && application.InspectAssembly(ref returnException))
                {
                    addin.AddinApplication = application;
                    addin.AddinAppDomain = domain;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                returnException = ex;
            }

            return result;
        }

        public static bool AddinsLoaded()
        {
            return mAddinsLoaded;
        }

        /// <summary>
        /// Removing an add-in shifts every later one down by one index. With three add-ins,
        /// removing index 1 makes the former index 2 become 1.
        /// </summary>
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

        /// <summary>
        /// Unlike the other list members, this works before Load and returns 0.
        /// </summary>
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

            return result;
        }
    }
}
