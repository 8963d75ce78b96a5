/*
 * Extends the load exception so it carries two failures: the primary one as InnerException and a
 * later one as NestedException. ToString lays both out in marked sections. The serialization
 * constructor and GetObjectData write and read the nested exception under one key, so it survives
 * a round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace CrtImplementationDetails
{
    [Serializable]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders are the type name, the message, the primary text and the nested text, in
        /// that order, matching the array built in ToString.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---" +
                                            "\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception mNestedException;

        /// <summary>
        /// Reads the key that GetObjectData writes, so both sides must use the same name or
        /// deserialization breaks.
        /// </summary>
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get
            {
                return mNestedException;
            }
            set
            {
                mNestedException = value;
            }
        }

        public override string ToString()
        {
            string nestedText, innerText;

            // Missing exceptions become empty text. A lone primary failure therefore still prints
            // both section markers, with an empty nested block.
            if (InnerException != null)
            {
                innerText = InnerException.ToString();
            }
            else
            {
                innerText = string.Empty;
            }

            if (NestedException != null)
            {
                nestedText = NestedException.ToString();
            }
            else
            {
                nestedText = string.Empty;
            }

            return string.Format(formatString, new object[4]
            {
                GetType(),
                Message != null? Message : string.Empty,
                innerText != null? innerText: string.Empty,
                nestedText != null?nestedText: string.Empty
            });
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(System.Exception));
        }
    }
}
