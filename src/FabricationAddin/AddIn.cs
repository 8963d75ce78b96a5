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
                string name = this.mName;
                return name;
            }
            set
            {
                this.mName = value;
            }
        }

        public string AssemblyFile
        {
            get
            {
                string assembly = this.mAssemblyFile;
                return assembly;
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
                string classname = this.mFullClassName;
                return classname;
            }
            set
            {
                this.mFullClassName = value;
            }
        }

        public string AddinId
        {
            get
            {
                string id = this.mAddInId;
                return id;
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
                string id = this.mVendorId;
                return id;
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
                string description = this.mVendorDescription;
                return description;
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
                AppDomain appdomain = this.mAppDomain;
                return appdomain;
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
                AddinApplication addinapplication = this.mAddinApplication;
                return addinapplication;
            }
            set
            {
                this.mAddinApplication = value;
            }
        }
    }
}
