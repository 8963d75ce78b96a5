/*
 * Sample add-in for the Fabrication host stand-in: the loader matches the interface by its name.
 */
using System;
using System.Threading;

namespace SampleAddin
{
    public interface IExternalApplication
    {
        void Execute();
        void Terminate();
    }

    public class SampleApplication : IExternalApplication
    {
        public void Execute()
        {
            Console.WriteLine("SampleAddin: Execute on an " + Thread.CurrentThread.GetApartmentState() + " thread");
        }

        public void Terminate()
        {
            Console.WriteLine("SampleAddin: Terminate");
        }
    }
}
