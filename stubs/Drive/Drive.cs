// Stand-in for the motor drive: it is not the drive. It links COMn in the working directory to a
// pseudo-terminal and answers the drive's text protocol from the values it holds, so that the
// library runs unchanged through a real SerialPort. Monitor values stand for what a drive measures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Drive
    {
        [DllImport("libc")]
        private static extern int openpty(out int nMaster, out int nSlave, IntPtr pName, IntPtr pTermios, IntPtr pWinsize);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int nFd);

        [DllImport("libc")]
        private static extern int read(int nFd, byte[] buffer, int nCount);

        [DllImport("libc")]
        private static extern int write(int nFd, byte[] buffer, int nCount);

        [DllImport("libc")]
        private static extern int tcgetattr(int nFd, byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int nFd, int nAction, byte[] termios);

        [DllImport("libc")]
        private static extern int cfsetspeed(byte[] termios, uint nSpeed);

        // Monitor values by code (70, 71) or F3 item (07, 0A ... 18), and the operation mode under 7B.
        public Dictionary<string, int> Monitors = new Dictionary<string, int> { { "7B", 2 } };
        // Hex values written, by code.
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        // Frames received, by code.
        public Dictionary<string, int> Received = new Dictionary<string, int>();
        // Error paths: NAK the next N frames, spoil the next N read checksums, answer nothing, or
        // leave the CR off each reply.
        public int NakCount;
        public int BadChecksumCount;
        public bool Silent;
        public bool NoCarriageReturn;
        public bool Verbose;

        private int nMaster;
        private int nSlave;

        public Drive(int nPort)
        {
            if (openpty(out nMaster, out nSlave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed");
            }
            string strLink = "COM" + nPort;
            File.Delete(strLink);
            File.CreateSymbolicLink(strLink, Marshal.PtrToStringAnsi(ptsname(nMaster)));
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            byte[] buffer = new byte[256];
            string strFrame = "";
            int nCount;

            while ((nCount = read(nMaster, buffer, buffer.Length)) > 0)
            {
                strFrame += Encoding.Latin1.GetString(buffer, 0, nCount);
                int nEnd;
                while ((nEnd = strFrame.IndexOf('\n')) >= 0)
                {
                    string strReply = Answer(strFrame.Substring(0, nEnd + 1));
                    if (Verbose)
                    {
                        Console.WriteLine(Show(strFrame.Substring(0, nEnd + 1)) + " -> " + Show(strReply));
                    }
                    strFrame = strFrame.Substring(nEnd + 1);
                    // A pty drops the parity bit, and glibc refuses a tcsetattr that changes
                    // nothing, so SerialPort could not open the link again. Setting 9600 baud
                    // after each frame lets the next Open change the speed back.
                    byte[] termios = new byte[256];
                    tcgetattr(nSlave, termios);
                    cfsetspeed(termios, 13);
                    tcsetattr(nSlave, 0, termios);
                    if (NoCarriageReturn)
                    {
                        strReply = strReply.TrimEnd('\r');
                    }
                    if (strReply != "")
                    {
                        byte[] reply = Encoding.Latin1.GetBytes(strReply);
                        write(nMaster, reply, reply.Length);
                    }
                }
            }
        }

        // Frame: ENQ "00" code wait-digit data checksum CR LF.
        private string Answer(string strFrame)
        {
            string strBody = strFrame.TrimEnd('\r', '\n');
            if (strBody.Length < 8 || strBody[0] != (char)0x05)
            {
                return Nak();
            }
            string strCode = strBody.Substring(3, 2);
            string strData = strBody.Substring(6, strBody.Length - 8);
            Received[strCode] = Received.GetValueOrDefault(strCode) + 1;

            if (Silent)
            {
                return "";
            }
            if (NakCount > 0)
            {
                NakCount--;
                return Nak();
            }
            if (Checksum(strBody.Substring(1, strBody.Length - 3)) != strBody.Substring(strBody.Length - 2))
            {
                return Nak();
            }
            if (strData != "")
            {
                Settings[strCode] = strData;
                return (char)0x06 + "00\r";
            }

            int nValue = Read(strCode);
            string strReply = "00" + nValue.ToString(strCode == "7A" ? "X2" : "X4");
            string strCheck = Checksum(strReply);
            if (BadChecksumCount > 0)
            {
                BadChecksumCount--;
                strCheck = Checksum(strReply + "1");
            }
            return (char)0x02 + strReply + (char)0x03 + strCheck + "\r";
        }

        private int Read(string strCode)
        {
            int nRun = Hex(Settings.GetValueOrDefault("FA", "00"));
            bool bRunning = (nRun == 0x02 || nRun == 0x04);

            if (strCode == "7A")
            {
                // Bit 0 running, bit 1 forward, bit 2 reverse.
                return bRunning ? nRun | 1 : 0;
            }
            if (strCode == "72")
            {
                strCode = Settings.GetValueOrDefault("F3", "");
                if (strCode != "06")
                {
                    return Monitors.GetValueOrDefault(strCode);
                }
            }
            if (strCode == "6F" || strCode == "06")
            {
                return bRunning ? Hex(Settings.GetValueOrDefault("ED", "0000")) : 0;
            }
            return Monitors.GetValueOrDefault(strCode);
        }

        private static int Hex(string strHex)
        {
            return int.Parse(strHex, NumberStyles.HexNumber);
        }

        // Last two uppercase hex digits of the sum of the characters.
        private static string Checksum(string strText)
        {
            int nSum = 0;
            foreach (char c in strText)
            {
                nSum += c;
            }
            return (nSum & 0xFF).ToString("X2");
        }

        private static string Nak()
        {
            return (char)0x15 + "00\r";
        }

        private static string Show(string strText)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in strText)
            {
                sb.Append(c < ' ' ? "<" + ((int)c).ToString("X2") + ">" : c.ToString());
            }
            return sb.ToString();
        }

        // dotnet run --project stubs/Drive -- 5 70=04D2 71=0898 0D=002D
        public static void Main(string[] args)
        {
            Drive drive = new Drive(int.Parse(args[0])) { Verbose = true };
            for (int i = 1; i < args.Length; i++)
            {
                string[] parts = args[i].Split('=');
                drive.Monitors[parts[0]] = Hex(parts[1]);
            }
            Console.WriteLine("Drive stand-in on COM" + args[0] + ", Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
