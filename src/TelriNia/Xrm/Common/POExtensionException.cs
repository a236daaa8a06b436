/*
 * Exception type that POExtensionPlugin throws for its own configuration and lookup errors.
 */
using System;

namespace TelriNia.Xrm.Common
{
     public class POExtensionException : Exception
    {
        public POExtensionException() : base() 
        { }
        
        public POExtensionException(string strMessage) : base(strMessage) 
        { }
    }
}
