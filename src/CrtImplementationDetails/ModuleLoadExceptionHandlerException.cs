using System;
using System.Runtime.Serialization;
using System.Security;

namespace CrtImplementationDetails
{
    [Serializable]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---" +
                                            "\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception mNestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            const string s1 = "NestedException";
            this.NestedException = (System.Exception)info.GetValue(s1, typeof(System.Exception));
            GC.KeepAlive(this);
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
            string text1, text2;

            if (InnerException != null)
            {
                text2 = InnerException.ToString();
            }
            else
            {
                text2 = string.Empty;
            }

            if (NestedException != null)
            {
                text1 = NestedException.ToString();
            }
            else
            {
                text1 = string.Empty;
            }

            string str = string.Format(formatString, new object[4]
            {
                GetType(),
                Message != null? Message : string.Empty,
                text2 != null? text2: string.Empty,
                text1 != null?text1: string.Empty
            });
            GC.KeepAlive(this);
            return str;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            const string s1 = "NestedException";
            System.Exception val2 = NestedException;
            info.AddValue(s1, (object)val2, typeof(System.Exception));
            GC.KeepAlive(this);
        }
    }
}
