/*
 * Holds one add-in's manifest data and, once the add-in is accepted, its loaded runtime objects.
 * The manager's parser fills the manifest fields from an .addin file. AddinApplication and
 * AddinAppDomain stay null until the assembly check succeeds, so only add-ins from the manager's
 * accepted list can be relied on to have them.
 */
using System;
using System.Configuration.Assemblies;

namespace FabricationAddin
{
    public class AddIn
    {
        private string mName;
        private string mAssemblyFile;
        private string mFullClassName;
        private string mAddInId;
        private string mVendorId;
        private string mVendorDescription;
        private AppDomain mAppDomain;
        private AddinApplication mAddinApplication;

        public AddIn()
        {
        }

        public string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }

        /// <summary>
        /// Holds the full path when the manifest gave only a file name; otherwise it holds the
        /// value as written, which may be relative.
        /// </summary>
        public string AssemblyFile
        {
            get
            {
                return this.mAssemblyFile;
            }
            set
            {
                this.mAssemblyFile = value;
            }
        }

        public string FullClassName
        {
            get
            {
                return this.mFullClassName;
            }
            set
            {
                this.mFullClassName = value;
            }
        }

        /// <summary>
        /// The manager matches this exactly and case-sensitively, both to find add-ins and to
        /// reject repeated IDs. A manifest without one gets an empty ID, so two such manifests
        /// clash.
        /// </summary>
        public string AddinId
        {
            get
            {
                return this.mAddInId;
            }
            set
            {
                this.mAddInId = value;
            }
        }

        public string VendorId
        {
            get
            {
                return this.mVendorId;
            }
            set
            {
                this.mVendorId = value;
            }
        }

        public string VendorDescription
        {
            get
            {
                return this.mVendorDescription;
            } 
            set
            {
                this.mVendorDescription = value;
            }
        }

        public AppDomain AddinAppDomain
        {
            get
            {
                return this.mAppDomain;
            }
            set
            {
                this.mAppDomain = value;
            }
        }

        public AddinApplication AddinApplication
        {
            get
            {
                return this.mAddinApplication;
            }
            set
            {
                this.mAddinApplication = value;
            }
        }
    }
}
