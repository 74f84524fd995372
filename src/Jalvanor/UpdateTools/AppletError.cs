using System;
using System.IO.Ports;
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Windows.Forms;
using System.Xml.Serialization;
using Jalvanor.BinaryTool;

namespace Jalvanor.UpdateTools
{
    /// <summary>
    /// Error raised for failures in the update steps, carrying only a message.
    /// </summary>
    public class AppletError : Exception
    {
        public AppletError(string message)
            : base(message)
        {
        }
    }
}
