// Stand-in for the LED controller, a USB HID device that cannot be had here: it lists one port
// and keeps the frames written to it in memory, so that MainWindow's transfers run. It is not
// the device's driver and speaks no USB.
using System;
using System.Collections.Generic;

namespace SLM
{
    public class CUSB
    {
        private const string PORT = "SLM stand-in LED controller";

        // The controller's state: the last frame written for each command byte. It is static
        // because every transfer makes a new CUSB.
        private static readonly Dictionary<byte, byte[]> lastFrames = new Dictionary<byte, byte[]>();

        private bool isOpen = false;

        public static string[] _EnumPorts_()
        {
            return new string[] { PORT };
        }

        public void Open(string port)
        {
            if (port != PORT)
                throw new InvalidOperationException("No LED controller at " + port);
            isOpen = true;
        }

        public void CmdWrite(byte[] buf, ref byte retLength)
        {
            if (!isOpen)
                throw new InvalidOperationException("The port is not open.");
            lastFrames[buf[0]] = (byte[])buf.Clone();
            retLength = (byte)buf.Length;
        }

        // Answers the read request (byte 0 is 0x10) with bytes 1 and 2 of the last mode frame (0x20).
        public void CmdRead(ref byte[] buf)
        {
            if (!isOpen)
                throw new InvalidOperationException("The port is not open.");
            byte[] mode;
            if (!lastFrames.TryGetValue(0x20, out mode))
                mode = new byte[3];
            buf[1] = mode[1];
            buf[2] = mode[2];
        }

        public void Close()
        {
            isOpen = false;
        }
    }
}
