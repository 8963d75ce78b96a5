/*
 * Exception returned when an add-in class lacks the required interface; the constructors pass
 * their arguments straight to System.Exception.
 */
using System;

namespace FabricationAddin.Exceptions
{
    [Serializable]
    public class FabricationAPIBadFormatException : Exception
    {
        public FabricationAPIBadFormatException(string message, Exception inner) : base(message, inner)
        {
        }

        public FabricationAPIBadFormatException(string message) : base(message) 
        {
        }

        public FabricationAPIBadFormatException() 
        {
        }
    }
}
