using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using FabricationAddin.Exceptions;
using Accessibility;

namespace FabricationAddin
{
    public class AddinApplication : MarshalByRefObject, IDisposable
    {
        private string mFullClassName;
        private string mAssemblyPath;

        private Assembly mAssembly;
        private Type mType;
        private object mObj;

        private MethodInfo mInfoExecute;
        private MethodInfo mInfoTerminate;

        public AddinApplication(string assemblyPath, string fullClassname)
        {
            this.mAssemblyPath = assemblyPath;
            this.mFullClassName = fullClassname;
        }

        public bool InspectAssembly(ref Exception returnException)
        {
            bool result = false;
            Exception exception1 = null;
            Type typeOfClass = null;

            if (!String.IsNullOrEmpty(this.mAssemblyPath))
            {
                if (!String.IsNullOrEmpty(this.mFullClassName))
                {
                    try
                    {
                        this.mAssembly = Assembly.LoadFrom(this.mAssemblyPath);
                        this.mType = this.mAssembly.GetType(this.mFullClassName);
                        typeOfClass = this.mType.GetInterface("IExternalApplication",true);

                        if (typeOfClass != null)
                        {
                            this.mObj = Activator.CreateInstance(this.mType);
                            this.mInfoExecute = this.mType.GetMethod("Execute");
                            this.mInfoTerminate = this.mType.GetMethod("Terminate");
                            result = true;
                        }
                        else
                        {
                            returnException = new FabricationAPIBadFormatException("Addin must implement IExternalApplication Interface");
                        }
                    }
                    catch (Exception ex)
                    {
                        exception1 = ex;
                        returnException = exception1;
                    }
                }
            }

            GC.KeepAlive(this);
            return result;
        }

        public bool Execute(ref Exception returnException)
        {
            bool result = false;
            Exception exception1 = null;
            TargetInvocationException exception2 = null;
            
            try
            {
                this.mInfoExecute.Invoke(this.mObj, null);
                result = true;
            }
            catch (TargetInvocationException ex1)
            {
                exception2 = ex1;
                returnException = exception2;
            }
            catch (Exception ex)
            {
                exception1 = ex;
                returnException = exception1;
            }

            GC.KeepAlive(this);
            return result;
        }

        public bool Terminate()
        {
                bool result = false;
            if (this.mInfoTerminate != null)
            {
                this.mInfoTerminate.Invoke(this.mObj, null);
                result = true;
            }

            GC.KeepAlive(this);
            return result;
        }

        public override object InitializeLifetimeService()
        {
            object result = null;
            // returning null designates an infinite non-expiring lease. 
            // Designate an infinite non-expiring lease by returning a lease initialized to null.
            // Designate a Lease with a infinite time out for a particular remote object(one with an instance that remains available for the duration of a context, or an instance that stays alive indefinitely) by returning a Lease initialized to null.

            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

         protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        private void ReleaseResources()
        {
            GC.SuppressFinalize(this);
            Disconnect();
        }

        void Disconnect()
        {
        }

    }
}
