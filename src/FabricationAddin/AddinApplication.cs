/*
 * Loads one add-in assembly by path, creates the named class through reflection and calls its
 * parameterless Execute and Terminate methods. InspectAssembly must succeed first, because it sets
 * the instance and the method handles that the other calls use. Failures are handed back through
 * the ref exception rather than thrown, except in Terminate.
 */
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

        /// <summary>
        /// Only stores the arguments; nothing is loaded until InspectAssembly runs.
        /// </summary>
        public AddinApplication(string assemblyPath, string fullClassname)
        {
            this.mAssemblyPath = assemblyPath;
            this.mFullClassName = fullClassname;
        }

        /// <summary>
        /// Returns false without setting the exception when either the path or the class name is
        /// empty. A class name that is not in the assembly gives a null type, and the exception
        /// that follows is caught and returned.
        /// </summary>
        public bool InspectAssembly(ref Exception returnException)
        {
            bool result = false;
            Type typeOfClass = null;

            if (!String.IsNullOrEmpty(this.mAssemblyPath))
            {
                if (!String.IsNullOrEmpty(this.mFullClassName))
                {
                    try
                    {
                        this.mAssembly = Assembly.LoadFrom(this.mAssemblyPath);
                        this.mType = this.mAssembly.GetType(this.mFullClassName);
                        // The interface is matched by name, ignoring case, so any interface named
                        // IExternalApplication qualifies.
                        typeOfClass = this.mType.GetInterface("IExternalApplication",true);

                        if (typeOfClass != null)
                        {
                            // The class needs a public parameterless constructor. A class without
                            // an Execute method leaves mInfoExecute null.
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
                        returnException = ex;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Invoke wraps anything the add-in throws in TargetInvocationException, which is returned
        /// as is; the manager unwraps it for display.
        /// </summary>
        public bool Execute(ref Exception returnException)
        {
            bool result = false;

            try
            {
                this.mInfoExecute.Invoke(this.mObj, null);
                result = true;
            }
            catch (TargetInvocationException ex1)
            {
                returnException = ex1;
            }
            catch (Exception ex)
            {
                returnException = ex;
            }

            return result;
        }

        /// <summary>
        /// Terminate is optional, and this returns false when the class has none. Exceptions thrown
        /// by the add-in's Terminate are not caught here.
        /// </summary>
        public bool Terminate()
        {
                bool result = false;
            if (this.mInfoTerminate != null)
            {
                this.mInfoTerminate.Invoke(this.mObj, null);
                result = true;
            }

            return result;
        }

        public override object InitializeLifetimeService()
        {
            // returning null designates an infinite non-expiring lease.
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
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
