/*
 * Exception for plugin failures. The two-argument constructor keeps the underlying cause as
 * InnerException.
 */
using System;

namespace ReSI.Plugins
{
    public class PluginException : Exception
    {
        public PluginException(string message)
            : base(message)
        {
            
        }

        public PluginException(string message, Exception innerException)
            : base(message, innerException)
        {
          
        }
    }
}
