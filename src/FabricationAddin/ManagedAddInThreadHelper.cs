/*
 * Keeps one shared helper that runs an add-in by index on a new single-threaded-apartment thread.
 * ExecuteAddIn records the index in mWhich, starts DoExecute on that thread and blocks until the
 * thread ends, so each call is synchronous for its caller.
 */
using System;
using System.Threading;

namespace FabricationAddin
{
    public partial class ManagedAddInThreadHelper
    {
        private static ManagedAddInThreadHelper mInstance;

        private unsafe AddInThreadHelperAppInterface* mAppInterface;

        private int mWhich;

        private ManagedAddInThreadHelper()
        {

        }

        public static ManagedAddInThreadHelper Instance()
        {
            if (mInstance == null)
            {
                mInstance = new ManagedAddInThreadHelper();
            }

            return mInstance;
        }

        public unsafe void SetAppInterface( AddInThreadHelperAppInterface* iface)
        {
            this.mAppInterface = iface;
        }
        
        public void ExecuteAddIn(int which)
        {
            Thread t1 = null;

            this.mWhich = which;
            t1 = new Thread(new ThreadStart(DoExecute));
            t1.ApartmentState = ApartmentState.STA;
            t1.Start();
            t1.Join();
        }
    }
}
