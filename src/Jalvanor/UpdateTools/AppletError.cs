/*
 * An Exception subclass whose only addition is a message-taking constructor.
 */
using System;

namespace Jalvanor.UpdateTools
{
    public class AppletError : Exception
    {
        public AppletError(string message)
            : base(message)
        {
        }
    }
}
