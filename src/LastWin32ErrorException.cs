using System.ComponentModel;
using System.Runtime.InteropServices;

namespace UsbDriverTool
{
    public class LastWin32ErrorException : Win32Exception
    {
        public LastWin32ErrorException(string message)
            : base(Marshal.GetLastWin32Error(), message)
        {
        }
    }
}
