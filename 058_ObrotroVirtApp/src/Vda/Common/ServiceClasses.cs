using System;
using System.CodeDom.Compiler;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <remarks>
    ///     Contains all information required to create a request.
    /// </remarks>
    [Serializable]
    public class Request
    {
        /// <summary>
        /// Public fields on a [Serializable] type make up its serialized form, so renaming one
        /// breaks exchange with existing peers.
        /// </summary>
        public RequestTask RequestTask;
        public string MessageBody;
    }

    /// <remarks>
    ///     Contains all information required to create a response.
    /// </remarks>
    [Serializable]
    public class Response
    {
        public ResponseCode ResponseCode;
        public string MessageBody;
    }
}
