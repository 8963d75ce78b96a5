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

            ManagedAddInThreadHelper instance = mInstance;
            return instance;
        }

        public unsafe void SetAppInterface( AddInThreadHelperAppInterface* iface)
        {
            this.mAppInterface = iface;
        }
        
        public void ExecuteAddIn(int which)
        {
            Thread t1 = null;
            ThreadStart ts = null;

            t1 = null;
            this.mWhich = which;
            ts = new ThreadStart(DoExecute);
            t1 = new Thread(ts);
            t1.ApartmentState = ApartmentState.STA;
            t1.Start();
            t1.Join();

            GC.KeepAlive(this);
        }
    }
}
