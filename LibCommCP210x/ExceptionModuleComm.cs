/*
 * Thrown by the module protocol code on port-open failure, reply timeout or malformed reply,
 * optionally wrapping a cause.
 */
using System;

namespace LibCommCP210x
{
    class ExceptionModuleComm : Exception
    {
        public ExceptionModuleComm()
        {

        }

        public ExceptionModuleComm(string message)
            : base(message) { }

        public ExceptionModuleComm(string message, Exception inner)
            : base(message, inner) { }
        
    }
}
