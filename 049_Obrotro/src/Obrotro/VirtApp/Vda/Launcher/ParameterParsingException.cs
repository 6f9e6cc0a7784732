/*
 * ApplicationWrapper throws this exception when reading the application start details from the
 * registry fails, and it passes the original registry error as the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Launcher
{
    [Serializable]
    public class ParameterParsingException : Exception
    {
        public ParameterParsingException() { }
            
        public ParameterParsingException(string message) : base(message) { }

        public ParameterParsingException(string message, Exception inner) : base(message, inner) { }

  
        protected ParameterParsingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
       

    }    
}
/*********************** End of File ************************/
