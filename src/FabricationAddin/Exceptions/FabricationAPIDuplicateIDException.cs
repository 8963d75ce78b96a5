/*
 * Exception returned when a manifest repeats the ID of an add-in already accepted; its
 * constructors only forward their arguments to the base class.
 */
using System;

namespace FabricationAddin.Exceptions
{
    [Serializable]
    public class FabricationAPIDuplicateIDException : Exception
    {
        public FabricationAPIDuplicateIDException(string message, Exception inner) : base(message, inner)
        {
            
        }

        public FabricationAPIDuplicateIDException(string message) : base(message)
        {
            
        }

        public FabricationAPIDuplicateIDException()
        {
            
        }
    }
}
