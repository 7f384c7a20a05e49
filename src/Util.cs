using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SWAMIHelper2
{
    /// <summary>
    /// Helpers for the device frames, the device's serial port and the server's files. Numbers go
    /// to the device low byte first; strings carry one byte per char (ISO-8859-1).
    /// </summary>
    class Util
    {
        private static Encoding latin1 = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// The COMn name of the device's USB serial port, or String.Empty when none is listed.
        /// </summary>
        public static string GetComName()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key == null)
            {
                return String.Empty;
            }
            try
            {
                foreach (string name in key.GetValueNames())
                {
                    if (name.StartsWith(@"\Device\USBSER"))
                    {
                        return key.GetValue(name).ToString();
                    }
                }
            }
            finally
            {
                key.Close();
            }
            return String.Empty;
        }

        /// <summary>
        /// Two hex digits a byte; a pair that is not hex gives 0.
        /// </summary>
        public static byte[] hexStringToByte(string hex)
        {
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, null, out result[i]);
            }
            return result;
        }

        public static byte[] int2Byte(int value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8) };
        }

        public static string int2ByteStr(int value)
        {
            return latin1.GetString(int2Byte(value));
        }

        public static byte[] long2Byte(long value)
        {
            byte[] result = new byte[Constant.WAYPOINT_LOCATION_LENGTH];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)(value >> (8 * i));
            }
            return result;
        }

        public static string float2byteStr(float value)
        {
            return latin1.GetString(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// One device frame, AA 73 LEN FUNC DATA CHK 55: length + 3 bytes in all, the data
        /// zero-filled or cut to length - 3 bytes, the check byte being the length.
        /// </summary>
        public static byte[] getCommandStr(int length, int function, string data)
        {
            byte[] frame = new byte[length + 3];
            frame[0] = (byte)Constant.HEADER1;
            frame[1] = (byte)Constant.HEADER2;
            frame[2] = (byte)length;
            frame[3] = (byte)function;
            byte[] bytes = latin1.GetBytes(data);
            Array.Copy(bytes, 0, frame, 4, Math.Min(bytes.Length, length - 3));
            frame[length + 1] = (byte)length;
            frame[length + 2] = (byte)Constant.END;
            return frame;
        }

        public static byte[] getCommandStr(int length, int function, byte data)
        {
            return getCommandStr(length, function, latin1.GetString(new byte[] { data }));
        }

        /// <summary>
        /// Fetches url into path with a plain HTTP GET, the bar showing the bytes received.
        /// </summary>
        public static void DownloadFile(string url, string path, ProgressBar bar)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(path, FileMode.Create))
            {
                bar.Maximum = (int)Math.Max(response.ContentLength, 1);
                bar.Value = 0;
                byte[] buffer = new byte[4096];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, count);
                    bar.Value = Math.Min(bar.Value + count, bar.Maximum);
                }
            }
        }
    }
}
