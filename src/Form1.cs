/*
 * Bridges a TCP server and a device on a serial port. Text the device sends is forwarded to the
 * server, space-separated hex bytes from the server are written to the device, and some server
 * messages start a firmware or map download. On load it starts a thread that keeps reconnecting
 * the socket, watches USB arrival and removal for devices whose description contains 0x2504, and
 * opens the serial port through connectGT. Map upload is driven by the device's replies:
 * ReadAndSendMaps parses three downloaded files and sends the first course header, and each reply
 * code handled in comm_DataReceived sends the next packet from the shared command object, through
 * courses, a data clean, waypoints and the waypoint table. Firmware goes out in 15-byte chunks,
 * one for each "S" the device sends, and progress reaches the server as percentage messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;

namespace SWAMIHelper2
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Function codes for byte 3 of a device frame; comm_DataReceived switches on that byte in
        /// the device's replies, and the get*Commands methods put them into outgoing packets.
        /// </summary>
        private const int FUNCTION_START = 0x30;
        private const int FUNCTION_COURSE_HEADER = 0x31;
        private const int FUNCTION_COURSE_HOLE = 0x32;
        private const int FUNCTION_COURSE_COMMIT = 0x33;
        private const int FUNCTION_COURSE_UPDATE_TRIGGER = 0x34;
        private const int FUNCTION_ENTER_BOOTLOADER = 0x50;
        private const int FUNCTION_CLEAN_GT_DATA = 0x60;
        private const int FUNCTION_WAYPOINT_HEADER = 0x61;
        private const int FUNCTION_WAYPOINT_SEND = 0x62;
        private const int FUNCTION_WAYPOINT_COMMIT = 0x63;
        private const int FUNCTION_WAYPOINT_UPDATE_TRIGGER = 0x64;
        private const int FUNCTION_WAYPOINTTABLE_SEND = 0x65;
        private const int FUNCTION_WAYPOINTTABLE_UPDATE_TRIGGER = 0x66;

        /* socket init value*/
        private Socket m_sock;
        /// <summary>
        /// Shared receive buffer for every BeginReceive. A socket message longer than 256 bytes
        /// arrives split across several callbacks.
        /// </summary>
        private byte[] m_byBuff = new byte[256];

        /// <summary>
        /// Running total of bytes read from the serial port. It is only added to.
        /// </summary>
        private long received_count = 0;
        private StringBuilder builder = new StringBuilder();
        /// <summary>
        /// uid, port, hostname and web_port come from the first command-line argument or from the
        /// parameterless constructor's defaults.
        /// </summary>
        private int uid = 0;
        private int port = 0;
        private string hostname = "";
        private int web_port = 0;
        /// <summary>
        /// Set by OnConnect once a connection is made; socketConnectLoop keeps retrying while it is
        /// false.
        /// </summary>
        private bool isSocketConnect = false;
        /// <summary>
        /// Last text received from the server. updateCourse and updateFirmware read the file name
        /// from it, so they must run while it still holds the triggering message.
        /// </summary>
        private string sRecieved = "";

        /// <summary>
        /// Set when the device reports a port number in an aa730430 reply; close() clears it.
        /// </summary>
        private bool isComRecPortName = false;       
        private string portName = "";
        public ManualResetEvent AcceptDone = new ManualResetEvent(false);

        //Get documents dir
        private string baseFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// Each course is a list of 9-field rows (name, name, par, six floats); readAllHoles keeps
        /// only lists of exactly 9 or 18 rows.
        /// </summary>
        private List<List<String[]>> courses = new List<List<string[]>>();
        /// <summary>
        /// Each waypoint group starts with a 20-value header row followed by 3-field rows (type
        /// name and two numbers).
        /// </summary>
        private List<List<String[]>> waypoints = new List<List<string[]>>();
        /// <summary>
        /// Waypoint table entries in lists of at most 14 numeric strings; each list becomes one
        /// packet.
        /// </summary>
        private List<List<string>> waypointsTable = new List<List<string>>();
        /// <summary>
        /// Packets for the group being sent. Header goes first, then Holes one at a time, each on
        /// the device's reply to the one before.
        /// </summary>
        private CourseCommand command = new CourseCommand();
        /// <summary>
        /// Index of the next group to send. It is reused by the course, waypoint and table phases,
        /// and each phase resets it to 0 before starting.
        /// </summary>
        private int course_index = 0;
        /// <summary>
        /// Index of the next packet in command.Holes; it equals Holes.Count once every packet of
        /// the group has been written.
        /// </summary>
        private int holeIndex = 0;

        /// <summary>
        /// Added to course_index in a course header's index field; it stays 0 in this class.
        /// </summary>
        private int perSize = 0;

        private string baseUrlPath;

        /// <summary>
        /// Last byte frame forwarded from the server to the device. OnConnect uses its function
        /// byte to tell whether a course upload was under way.
        /// </summary>
        private byte[] lastCommand;


        /// <summary>
        /// percent_map is the map progress just computed; percent_flag_map is the last value sent,
        /// so the server only hears about changes.
        /// </summary>
        private int percent_map = 0;
        private int percent_flag_map = 0;

        /// <summary>
        /// Number of firmware bytes already written from allData; each write moves it on by at most
        /// period_size bytes.
        /// </summary>
        private int firm_has_send = 0;
        private int period_size = 15;

        /// <summary>
        /// isBoot is set when the device's aa730430 reply is 15 characters long. isReboot is set
        /// after a port close that precedes a device restart, and makes connectGT wait first.
        /// </summary>
        private bool isBoot = false;
        private bool isReboot = false;
        /// <summary>
        /// Firmware progress in percent, and the last value sent to the server.
        /// </summary>
        private int percent = 0;
        private int percent_flag = 0;


        /// <summary>
        /// Once hasUpdateFirm is set, connectGT no longer reopens the port, and updateFirmware does
        /// not start a second transfer.
        /// </summary>
        private bool hasUpdateFirm = false;
        /// <summary>
        /// Keeps the S19 file from being downloaded more than once per run.
        /// </summary>
        private bool hasDownloadFirm = false;
        /// <summary>
        /// Makes close() notify the server and end the process once the last firmware chunk has
        /// been written.
        /// </summary>
        private bool isUpdateFirmEnd = false;

        private int firmnum = 0;

        /// <summary>
        /// Running total of entries packed by getwaypointTableCommands.
        /// </summary>
        private int courseCount = 0;
        private Thread socketthread;
        private Thread connectthread;
        private string locationStr = "";
        /// <summary>
        /// One waypoint count per hole for 18 holes; it is sent at the start of each waypoint
        /// header.
        /// </summary>
        private byte[] waypointNumPerHole = new Byte[18];
        private string indexStr = "";
        private string header = "";
        /// <summary>
        /// One-byte buffers turned into single Latin-1 characters for the hole number and par
        /// fields of course packets.
        /// </summary>
        private byte[] holebyte = new Byte[1];
        private byte[] parbyte = new Byte[1];
        private string holes = "";
        private string holeStr = "";
        private string parStr = "";

        private Thread mapthread;

        private Thread theappthread;
        private string firmware_content = "";

        /// <summary>
        /// Padding row used to fill a course up to 18 holes: empty names, par -1 and 200.000000 for
        /// each of the six float fields.
        /// </summary>
        private string[] defStr = new string[] { "", "", "-1", "200.000000", "200.000000",
                "200.000000", "200.000000", "200.000000", "200.000000" };
        
        /// <summary>
        /// Firmware file as Latin-1 bytes, sent in period_size chunks.
        /// </summary>
        private byte[] allData;

        private Thread closecommthread;
        private FileStream fs;
        private StreamWriter sw;
        private bool isEnd = false;

        /// <summary>
        /// Line arrays of the three map files; each is set to null once parsed.
        /// </summary>
        private string[] allHolesStr;
        private string[] allWaypointStr;
        private string[] allWaypointTableStr;

        /// <summary>
        /// Parameterless form with fixed defaults for uid, server port, host and web port. It does
        /// not set baseUrlPath and does not add the SWAMIHelper folder to baseFilePath.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            this.uid = 1;
            this.port = 6001;
            this.hostname = "localhost/";
            this.web_port = 8080;
            // Shows "111" in label3.
            label3.Text = "111";
        }

        /// <summary>
        /// Takes its settings from the first argument, a comma-separated list of uid, server port,
        /// host and web port.
        /// </summary>
        public Form1(string[] args)
        {
            InitializeComponent();

            if (args != null && args.Length > 0)
            {
                // Fields 0 to 3 of the comma list. Fewer than 4 fields throw inside the try, and
                // the settings parsed before that point are kept.
                String[] strs = args[0].Split(',');
                try
                {
                    // Skips the first 14 characters of field 0 and parses the rest as the uid; for
                    // example, 14 characters followed by "37" give uid 37.
                    this.uid = int.Parse(strs[0].Substring(14, strs[0].Length - 14));
                    this.port = int.Parse(strs[1]);
                    // Slashes are stripped, so "myhost/" becomes "myhost" and "8080/" parses as
                    // 8080.
                    this.hostname = strs[2].Replace("/", "");
                    this.web_port = int.Parse(strs[3].Replace("/", ""));
                }
                catch (Exception exp)
                {

                }
            }
            //set url for web server;
            this.baseUrlPath = "http://" + this.hostname + ":" + this.web_port + "/GolfTrackerWeb/file/";

            // Local folder that downloaded files go into; it is created here if it does not exist.
            this.baseFilePath += "\\SWAMIHelper";

            if (!Directory.Exists(this.baseFilePath))
            {
                Directory.CreateDirectory(this.baseFilePath);
            }
        }

        /// <summary>
        /// Starts the socket loop, the USB watcher and the serial connection, in that order.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            UsbDeviceFinder finder = new UsbDeviceFinder(0x2504, 0x300);

            // USB arrival and removal events are handled in OnDeviceNotifyEvent.
            IDeviceNotifier usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
            usbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;

            // Runs until a socket connection is made; OnConnect and OnRecievedData start a new
            // loop thread when the link drops.
            socketthread = new Thread(new ThreadStart(socketConnectLoop));
            socketthread.Start();

            // Mono's SerialPort never raises DataReceived, so there the port is polled instead.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Background thread, so it does not keep the process alive on exit.
                Thread commpollthread = new Thread(new ThreadStart(pollComm));
                commpollthread.IsBackground = true;
                commpollthread.Start();
            }

            // Runs on the UI thread here, including connectGT's one-second wait after the start
            // frame.
            connectGT();
        }

        /// <summary>
        /// Polls the port every 20 ms and calls comm_DataReceived directly with null event args
        /// while bytes are waiting.
        /// </summary>
        private void pollComm()
        {
            while (true)
            {
                try
                {
                    if (this.comm.IsOpen && this.comm.BytesToRead > 0)
                    {
                        comm_DataReceived(this.comm, null);
                        // Skips the sleep so bytes still waiting are read at once.
                        continue;
                    }
                }
                catch (Exception exp)
                {

                }
                // Exceptions from a closed or busy port are swallowed, and polling resumes after
                // this pause.
                Thread.Sleep(20);
            }
        }

        private void checkVirtualCom()
        {
            // Adds the port name found by Util.GetComName to label2.
            String oldCom = Util.GetComName();
            label2.Text += oldCom;
        }

        /// <summary>
        /// Closes the socket and the port, then ends the whole process. Environment.Exit also ends
        /// the foreground socket and connect threads that would otherwise keep it running.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.m_sock != null && this.m_sock.Connected)
            {
                this.m_sock.Shutdown(SocketShutdown.Both);
                this.m_sock.Close();
            }

            try
            {
                if (this.comm.IsOpen)
                {
                    this.comm.Close();
                }
            }
            catch (Exception exp)
            {

            }

            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Reacts only to devices whose description has "0x2504" in its second line. Arrival
        /// reconnects the port on a new thread; removal shuts everything down.
        /// </summary>
        private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {
            // An event whose description has no second line throws IndexOutOfRangeException here.
            if (e.Object.ToString().Split('\n')[1].Contains("0x2504"))
            {
                if (e.EventType == EventType.DeviceArrival)
                {

                    label4.Text = "usb connected";
                    // The thread that runs connectGT is created and started from the UI thread
                    // through Invoke.
                    this.Invoke(new MethodInvoker(() =>
                    {
                        connectthread = new Thread(new ThreadStart(connectGT));
                        connectthread.Start();
                    }));
                }
                else if (e.EventType == EventType.DeviceRemoveComplete)
                {
                    label4.Text = "usb remove";
                    this.Invoke(new MethodInvoker(() =>
                    {
                        // While a bootloader switch or reboot is under way the device is expected
                        // to leave and return, so removal is ignored and the reconnect path in
                        // close and connectGT runs instead.
                        if (isReboot || isBoot)
                        {
                            return;
                        }
                        // Same message sent before exiting on a server logout and at the end of a
                        // firmware update.
                        socketSend("aa7304090055");
                        if (this.m_sock != null && this.m_sock.Connected)
                        {
                            this.m_sock.Shutdown(SocketShutdown.Both);
                            this.m_sock.Close();
                        }

                        try
                        {
                            if (this.comm.IsOpen)
                            {
                                this.comm.Close();
                            }
                        }
                        catch (Exception exp)
                        {

                        }

                        Environment.Exit(Environment.ExitCode);
                    }));
                }
            }
        }


        /// <summary>
        /// Handles every chunk read from the port. Bytes are read on the calling thread, and the
        /// handling runs on the UI thread through Invoke. A lone "S" asks for the next firmware
        /// chunk; text starting aa730430 reports the port number; anything else is parsed as a hex
        /// frame and either moves the map upload on or is forwarded to the server.
        /// </summary>
        private void comm_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Takes whatever has arrived so far, so one device message can be split across calls
            // or two can come in one.
            int nCount = comm.BytesToRead;
            byte[] buf = new byte[nCount];
            received_count += nCount;
            comm.Read(buf, 0, nCount);
            builder.Clear();
            this.Invoke((EventHandler)(delegate
            {
                try
                {
                    // Latin-1 maps each byte to one character, so the text can later be turned
                    // back into the same bytes.
                    string recv = Encoding.GetEncoding("iso-8859-1").GetString(buf);

                    if (recv.Length == 1 && recv.Equals("S"))
                    {
                        label3.Text = "comm start";
                        // Once firm_has_send reaches allData.Length, an "S" writes nothing and
                        // only the percentage is recomputed.
                        if (firm_has_send < allData.Length)
                        {
                            // Example with 40 bytes: the first chunk (bytes 0 to 14) came from
                            // updateFirmware, the next "S" sends bytes 15 to 29, and the next
                            // finds 30 + 15 > 40, sends the last 10 bytes and ends the transfer.
                            if (firm_has_send + period_size > allData.Length)
                            {
                                comm.Write(allData, firm_has_send, allData.Length - firm_has_send);
                                firm_has_send = allData.Length;
                                label3.Text = "end";
                                isUpdateFirmEnd = true;
                                // close() runs on its own thread so the last chunk can be written
                                // and this handler can return before the port is closed.
                                closecommthread = null;
                                closecommthread = new Thread(new ThreadStart(close));
                                closecommthread.Start();
                                // Tells connectGT and the USB handler that the device is expected
                                // to restart.
                                isReboot = true;

                            }
                            else
                            {
                                comm.Write(allData, firm_has_send, period_size);
                                firm_has_send += period_size;
                            }
                        }

                        // Integer percent; for example, 30 of 40 bytes gives 75. The value is
                        // appended as decimal text, so 75 is sent as AA730451750055.
                        percent = (firm_has_send * 100) / allData.Length;
                        if (percent != percent_flag)
                        {
                            //update app percent
                            socketSend("AA730451" + percent + "0055");
                            percent_flag = percent;
                        }
                    }
                    else if (recv.Length > 10 && recv.Substring(0, 8).Equals("aa730430"))
                    {
                        //com 
                        int com = Convert.ToInt32(recv.Substring(8, 2), 16);
                        // Characters 8 and 9 are read as a hex port number; "0C" gives 12 and
                        // portName "COM12". A value of 0 is ignored.
                        if (com > 0)
                        {
                            isComRecPortName = true;
                            portName = "COM" + com;
                            // A reply of exactly 15 characters marks the device as being in
                            // bootloader mode.
                            if (recv.Length == 15)
                            {
                                isBoot = true;
                            }
                            else
                            {
                                isBoot = false;
                            }
                        }
                    }
                    else
                    {
                        // The received text is treated as hex digits, with spaces removed, and
                        // turned back into bytes.
                        byte[] recv_byte = Util.hexStringToByte(recv.Replace(" ", ""));
                        // Frames must start with the two header bytes; byte 3 is the function code
                        // of the device's reply.
                        if (recv_byte[0] == (byte)Constant.HEADER1 && recv_byte[1] == (byte)Constant.HEADER2)
                        {
                            //comm receieved data
                            int function = recv_byte[3];
                            switch (function)
                            {
                                case FUNCTION_START:
                                    break;

                                // The device took the course header, so the first hole packet goes
                                // out.
                                case FUNCTION_COURSE_HEADER:
                                    holeIndex = 0;
                                    comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                    holeIndex += 1;
                                    break;

                                // Each hole reply sends the next hole packet. After the last one,
                                // a commit carrying the course index goes out and course_index
                                // moves to the next course.
                                case FUNCTION_COURSE_HOLE:
                                    if (holeIndex == command.Holes.Count())
                                    {
                                        byte[] courseIndexBytes = Util.int2Byte(course_index);
                                        byte[] end_bytes = Util.getCommandStr(Constant.COURSE_MAP_END_LENGTH, FUNCTION_COURSE_COMMIT,
                                        Encoding.GetEncoding("iso-8859-1").GetString(courseIndexBytes));
                                        comm.Write(end_bytes, 0, end_bytes.Length);
                                        course_index += 1;
                                    }
                                    else
                                    {
                                        comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                        holeIndex += 1;
                                    }
                                    break;

                                // After a commit reply, the next course's packets are built and
                                // its header sent. When all courses are done, a trigger frame with
                                // payload 0x20 goes out after a six-second pause on the UI thread.
                                case FUNCTION_COURSE_COMMIT:
                                    //send next course;
                                    if (course_index < courses.Count())
                                    {
                                        getCourseCommands(courses[course_index]);
                                        comm.Write(command.Header, 0, command.Header.Length);
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(6000);
                                        byte[] courseup_end_bytes = Util.getCommandStr(Constant.COURSE_AT_ALL_LENGTH, FUNCTION_COURSE_UPDATE_TRIGGER,
                                        (byte)0x20);
                                        comm.Write(courseup_end_bytes, 0, courseup_end_bytes.Length);
                                    }
                                    //update app percent
                                    percent_map = (course_index * 50 / courses.Count) + 5;
                                    // Course progress spans 5 to 55 percent: with 6 courses and
                                    // course_index 3, 3 * 50 / 6 + 5 = 30.
                                    label3.Text = course_index + "/" + courses.Count + ":" + percent_map
                                        + "--" + percent_flag_map;
                                    if (percent_map != percent_flag_map)
                                    {
                                        socketSend("AA730452" + percent_map + "0055");
                                        percent_flag_map = percent_map;
                                    }

                                    break;

                                // After the course trigger is acknowledged, a clean command with
                                // an int payload of 0 is sent and the course list is emptied; the
                                // device's answer starts the waypoint phase.
                                case FUNCTION_COURSE_UPDATE_TRIGGER:
                                    //init gt data
                                    System.Threading.Thread.Sleep(6000);
                                    byte[] cleanByte = Util.int2Byte(0);
                                    byte[] clean_bytes = Util.getCommandStr(Constant.WAYPOINT_CHECK_LENGTH, FUNCTION_CLEAN_GT_DATA,
                                        Encoding.GetEncoding("iso-8859-1").GetString(cleanByte));
                                    comm.Write(clean_bytes, 0, clean_bytes.Length);
                                    course_index = 0;
                                    courses.Clear();
                                    break;

                                case FUNCTION_CLEAN_GT_DATA:
                                    // Byte 4 of the clean reply must equal CHECK_GT or
                                    // CHECK_HYBRID before the first waypoint group is sent; any
                                    // other value stops the upload here.
                                    if (recv_byte[4] == Constant.CHECK_GT || recv_byte[4] == Constant.CHECK_HYBRID)
                                    {
                                        course_index = 0;
                                        getWaypointCommands(waypoints[course_index]);
                                        comm.Write(command.Header, 0, command.Header.Length);
                                        label1.Text = "Update Waypoint...";
                                    }
                                    break;
                                // Waypoint phase: the same header, packet, commit sequence as
                                // courses, with 5 ms pauses before each write.
                                case FUNCTION_WAYPOINT_HEADER:
                                    System.Threading.Thread.Sleep(5);
                                    holeIndex = 0;
                                    comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                    holeIndex += 1;
                                    break;

                                case FUNCTION_WAYPOINT_SEND:
                                    System.Threading.Thread.Sleep(5);
                                    if (holeIndex == command.Holes.Count())
                                    {
                                        byte[] waypointIndexBytes = Util.int2Byte(course_index);
                                        byte[] waypoint_end_bytes = Util.getCommandStr(Constant.WAYPOINT_MAP_END_LENGTH, FUNCTION_WAYPOINT_COMMIT,
                                        Encoding.GetEncoding("iso-8859-1").GetString(waypointIndexBytes));
                                        comm.Write(waypoint_end_bytes, 0, waypoint_end_bytes.Length);
                                        course_index += 1;
                                    }
                                    else
                                    {
                                        comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                        holeIndex += 1;
                                    }
                                    break;

                                // After a waypoint commit, the next group is sent, or after all
                                // groups the waypoint trigger frame.
                                case FUNCTION_WAYPOINT_COMMIT:
                                    System.Threading.Thread.Sleep(5);
                                    if (course_index < waypoints.Count())
                                    {
                                        getWaypointCommands(waypoints[course_index]);
                                        comm.Write(command.Header, 0, command.Header.Length);
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(6000);
                                        byte[] waypointup_end_bytes = Util.getCommandStr(Constant.WAYPOINT_AT_ALL_LENGTH, FUNCTION_WAYPOINT_UPDATE_TRIGGER,
                                        (byte)0x20);
                                        comm.Write(waypointup_end_bytes, 0, waypointup_end_bytes.Length);
                                    }
                                    //update app percent
                                    percent_map = (course_index * 35 / waypoints.Count) + 55;
                                    // Waypoint progress spans 55 to 90 percent: 2 of 4 groups
                                    // gives 2 * 35 / 4 + 55 = 72.
                                    label3.Text = course_index + "/" + waypoints.Count + ":" + percent_map
                                        + "--" + percent_flag_map;
                                    if (percent_map != percent_flag_map)
                                    {
                                        socketSend("AA730452" + percent_map + "0055");
                                        percent_flag_map = percent_map;
                                    }
                                    break;
                                // Starts the table phase without a header: the first table list
                                // goes out as a packet and course_index already points at the
                                // second list.
                                case FUNCTION_WAYPOINT_UPDATE_TRIGGER:
                                    System.Threading.Thread.Sleep(6000);
                                    course_index = 0;
                                    waypoints.Clear();
                                    getwaypointTableCommands(waypointsTable[course_index]);
                                    holeIndex = 0;
                                    comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                    holeIndex++;
                                    course_index++;
                                    label1.Text = "Update Waypoint Table...";
                                    break;
                                case FUNCTION_WAYPOINTTABLE_SEND:
                                    //waypointTable
                                    System.Threading.Thread.Sleep(5);
                                    // Each table list makes one packet, so holeIndex equals
                                    // Holes.Count after every send and each reply builds and sends
                                    // the next list until all are out.
                                    if (course_index < waypointsTable.Count())
                                    {
                                        if (holeIndex == command.Holes.Count())
                                        {
                                            getwaypointTableCommands(waypointsTable[course_index]);
                                            holeIndex = 0;
                                            comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                            holeIndex += 1;
                                            course_index += 1;
                                        }
                                        else
                                        {
                                            comm.Write(command.Holes[holeIndex], 0, command.Holes[holeIndex].Length);
                                            holeIndex += 1;
                                        }
                                    }
                                    else
                                    {
                                        // When all lists are sent, the table trigger frame ends
                                        // the upload after a six-second pause.
                                        System.Threading.Thread.Sleep(6000);
                                        byte[] tableup_end_bytes = Util.getCommandStr(Constant.WAYPOINTTABLE_AT_ALL_LENGTH, FUNCTION_WAYPOINTTABLE_UPDATE_TRIGGER,
                                        (byte)0x20);
                                        comm.Write(tableup_end_bytes, 0, tableup_end_bytes.Length);
                                    }
                                    // Table progress spans 90 to 99 percent; 100 is only sent once
                                    // the table trigger is acknowledged.
                                    percent_map = (course_index * 9 / waypointsTable.Count) + 90;
                                    label3.Text = course_index + "/" + waypointsTable.Count + ":" + percent_map
                                        + "--" + percent_flag_map;
                                    if (percent_map != percent_flag_map)
                                    {
                                        socketSend("AA730452" + percent_map + "0055");
                                        percent_flag_map = percent_map;
                                    }
                                    break;

                                // Final acknowledgement: progress 100 is reported and the table
                                // data is cleared.
                                case FUNCTION_WAYPOINTTABLE_UPDATE_TRIGGER:
                                    label1.Text = "Complete--------";
                                    percent_map = 100;
                                    socketSend("AA730452" + percent_map + "0055");
                                    course_index = 0;
                                    waypointsTable.Clear();
                                    mapthread = null;
                                    break;

                                // Frames with any other function code are passed to the server as
                                // received.
                                default:
                                    socketSend(recv);
                                    break;
                            }
                        }
                        else
                        {
                            //send to from comm to socket; gps data			
                            socketSend(recv);
                        }
                    }
                }
                catch (Exception excep)
                {
                    // Any failure while handling a chunk, such as a short or non-hex frame, is
                    // shown in a message box and that chunk is dropped.
                    MessageBox.Show(this, excep.Message, "com rece");
                }
            }));
        }

        /// <summary>
        /// Retries until OnConnect sets isSocketConnect; each socketConnect call blocks for about
        /// five seconds.
        /// </summary>
        private void socketConnectLoop()
        {
            while (!isSocketConnect)
            {
                socketConnect();
            }
        }

        /// <summary>
        /// Drops any old socket, resolves hostname, and starts a non-blocking connect whose result
        /// is checked in OnConnect.
        /// </summary>
        private void socketConnect()
        {
            Cursor currentCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (this.m_sock != null && this.m_sock.Connected)
                {
                    this.m_sock.Shutdown(SocketShutdown.Both);
                    Thread.Sleep(10);
                    this.m_sock.Close();
                }
                else if (this.m_sock != null)
                {
                    this.m_sock.Close();
                }

                // Every attempt uses a fresh socket, because the old one has just been closed.
                m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                IPAddress ipAdd = null;
                try
                {
                    IPHostEntry hostEnt = Dns.GetHostByName(hostname);
                    // The first address returned for the host is used. If lookup fails, ipAdd
                    // stays null, IPEndPoint throws, and the catch below waits five seconds before
                    // the next try.
                    ipAdd = hostEnt.AddressList[0];
                }
                catch (Exception exp)
                {

                }
                IPEndPoint remoteEP = new IPEndPoint(ipAdd, port);
                m_sock.Blocking = false;

                AsyncCallback onconnect = new AsyncCallback(OnConnect);
                m_sock.BeginConnect(remoteEP, onconnect, m_sock);
                // Gives OnConnect time to set isSocketConnect before the loop tries again.
                Thread.Sleep(5000);
            }
            catch (Exception exp)
            {
                Thread.Sleep(5000);
            }
            Cursor.Current = currentCursor;
        }

        /// <summary>
        /// Callback for BeginConnect, run on a thread-pool thread. On success it arms receiving,
        /// registers the uid with the server and, if the last forwarded frame was a course-phase
        /// command, re-sends the same message the server's "sendMap" gets.
        /// </summary>
        public void OnConnect(IAsyncResult ar)
        {
            // Get the socket  
            // from the state object.  
            Socket client = (Socket)ar.AsyncState;
            try
            {
                // If the connect failed, isSocketConnect stays false and the loop's next attempt
                // closes this socket.
                if (client.Connected)
                {
                    SetupRecieveCallback(client);
                    isSocketConnect = true;
                    label1.Text = "Connect success!";
                    if (this.uid > 0)
                    {
                        // The uid is appended as decimal text between the fixed prefix and suffix,
                        // for example aa7304301 + 0055 for uid 1.
                        socketSend("aa730430" + this.uid + "0055");
                    }
                    try
                    {
                        //if status
                        if (lastCommand != null && lastCommand.Length > 4)
                        {
                            // Byte 3 holds the function code; codes 0x31 to 0x34 mean a course
                            // upload was the last thing forwarded.
                            switch (lastCommand[3])
                            {
                                case FUNCTION_COURSE_HEADER:
                                case FUNCTION_COURSE_HOLE:
                                case FUNCTION_COURSE_COMMIT:
                                case FUNCTION_COURSE_UPDATE_TRIGGER:
                                    socketSend("AA730433000055");
                                    break;
                            }
                        }
                    }
                    catch (Exception exp)
                    {

                    }
                }

            }
            catch (Exception ex)
            {
                // On failure a new connect loop thread replaces the old one.
                isSocketConnect = false;
                socketthread = null;
                m_sock = null;
                socketthread = new Thread(new ThreadStart(socketConnectLoop));
                socketthread.Start();
            }
        }

        /// <summary>
        /// Starts one asynchronous read into m_byBuff; OnRecievedData calls this again after each
        /// message to keep reading.
        /// </summary>
        public void SetupRecieveCallback(Socket sock)
        {
            try
            {
                AsyncCallback recieveData = new AsyncCallback(OnRecievedData);
                sock.BeginReceive(m_byBuff, 0, m_byBuff.Length, SocketFlags.None, recieveData, sock);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Handles one read from the server. Fixed words trigger actions: "sendMap", "firmware
        /// &lt;name&gt;", "update &lt;name&gt;" and "logout". Any other text is parsed as
        /// space-separated hex bytes and written to the device.
        /// </summary>
        public void OnRecievedData(IAsyncResult ar)
        {
            Socket sock = (Socket)ar.AsyncState;
            try
            {
                // Zero bytes means the server closed the connection, handled in the else branch
                // below.
                int nReadSize = sock.EndReceive(ar);
                if (nReadSize > 0)
                {
                    sRecieved = Encoding.GetEncoding("iso-8859-1").GetString(m_byBuff, 0, nReadSize);
                    if (sRecieved.Equals("sendMap"))
                    {
                        socketSend("AA730433000055");
                    }
                    else if (sRecieved.Length > 9 && sRecieved.Substring(0, 8).Equals("firmware"))
                    {
                        updateFirmware();
                    }
                    else if (sRecieved.Length > 7 && sRecieved.Substring(0, 6).Equals("update"))
                    {
                        updateCourse();
                    }
                    else if (sRecieved.Equals("logout"))
                    {
                        // Notifies the server, closes the socket and port, and ends the process.
                        socketSend("aa7304090055");
                        if (this.m_sock != null && this.m_sock.Connected)
                        {
                            this.m_sock.Shutdown(SocketShutdown.Both);
                            this.m_sock.Close();
                        }

                        try
                        {
                            if (this.comm.IsOpen)
                            {
                                this.comm.Close();
                            }
                        }
                        catch (Exception exp)
                        {

                        }

                        Environment.Exit(Environment.ExitCode);
                    }
                    else{ //send gps data
                        if (this.comm.IsOpen)
                        {
                            // For example "AA 73 04 31" becomes the bytes 0xAA, 0x73, 0x04, 0x31.
                            // A token that is not hex throws and sends control to the reconnect
                            // path below.
                            string[] sGps = sRecieved.Trim().Split(' ');
                            // Gps bytes value;
                            byte[] bGpsValue = new byte[sGps.Length];

                            for (int i = 0; i < sGps.Length; i++)
                            {
                                int n = Convert.ToInt32(sGps[i], 16);
                                bGpsValue[i] = (byte)n;
                            }
                            comm.Write(bGpsValue, 0, bGpsValue.Length);

                            // Kept so a later reconnect can tell what the device was last asked to
                            // do.
                            lastCommand = bGpsValue;
                            bGpsValue = null;
                        }
                    }
                    // Re-arms the read only after this message has been handled, so messages are
                    // processed one at a time.
                    SetupRecieveCallback(sock);
                }
                else
                {
                    // Clean close by the server: the socket is shut down and a new connect loop
                    // begins.
                    Console.WriteLine("Client {0}, disconnected", sock.RemoteEndPoint);
                    sock.Shutdown(SocketShutdown.Both);
                    sock.Close();
                    isSocketConnect = false;
                    socketthread = new Thread(new ThreadStart(socketConnectLoop));
                    socketthread.Start();
                }
            }
            catch (Exception ex)
            {
                // Any error while reading or handling the message also closes the socket and
                // restarts the connect loop.
                sock.Close();
                isSocketConnect = false;
                socketthread = null;
                m_sock = null;
                socketthread = new Thread(new ThreadStart(socketConnectLoop));
                socketthread.Start();
            }
        }

        /// <summary>
        /// Sends the text plus CRLF as Latin-1. It quietly does nothing when no socket is
        /// connected, and send errors are swallowed.
        /// </summary>
        private void socketSend(String str)
        {
            if (m_sock == null || !m_sock.Connected)
            {
                return;
            }

            try
            {
                byte[] byData = System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(str + "\r\n");
                m_sock.Send(byData, byData.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Opens the device's serial port and announces it. After a reboot it first waits six
        /// seconds; once hasUpdateFirm is set it does nothing further.
        /// </summary>
        private void connectGT()
        {
            if (isReboot)
            {
                label4.Text = "reboot connect";
                Thread.Sleep(6000);
                isReboot = false;
            }
            if (!hasUpdateFirm)
            {

                // Port name found by Util.GetComName; an empty string means no device port was
                // found and nothing is opened.
                String oldCom = Util.GetComName();
                try
                {

                    if (this.comm.IsOpen)
                    {
                        this.comm.Close();
                    }
                    if (!String.Empty.Equals(oldCom))
                    {
                        this.comm.PortName = oldCom;
                        comm.Open();
                        label3.Text = "com open";
                        // Port number taken from the text after "COM", so "COM7" gives 7.
                        int comportInt = int.Parse(oldCom.Substring(3, oldCom.Length - 3));
                        // Start frame: header bytes, length, FUNCTION_START, the port number in
                        // byte 4, then the trailing bytes.
                        byte[] bytes ={0xaa, 0x73, 0x04, (byte)FUNCTION_START, 0x00, 0x04, 0x55};
                        bytes[4] = (byte)comportInt;
                        comm.Write(bytes, 0, bytes.Length);
                        // Waits a second for the device's aa730430 reply, which sets isBoot when
                        // the device is in bootloader mode.
                        System.Threading.Thread.Sleep(1000);
                        // In bootloader mode the firmware transfer starts straight away with the
                        // file already downloaded.
                        if (isBoot)
                        {
                            updateFirmware();
                        }
                        // Tells the server the device port is open.
                        socketSend("aa7304100055");
                    }
                }
                catch (Exception exp)
                {

                }
            }
        }

        /// <summary>
        /// Handles an "update &lt;name&gt;" message: reports 1 percent, downloads the course,
        /// waypoint and waypoint table files into baseFilePath, and if the port is open starts
        /// ReadAndSendMaps on a new thread.
        /// </summary>
        private void updateCourse()
        {
            //map loadding 
            try
            {
                // Progress starts at 1 so the first course commit, which reports at least 5, is
                // always a change.
                percent_map = 0;
                percent_flag_map = 0;
                percent_map = 1;
                percent_flag_map = 1;
                //update app percent
                socketSend("AA730452" + percent_map + "0055");

                // Course file name comes from the server message; the waypoint files have fixed
                // names.
                Util.DownloadFile(baseUrlPath + sRecieved.Substring(7, sRecieved.Length - 7) + ".txt",
                    baseFilePath + "\\all.txt", progressBar1);

                Util.DownloadFile(baseUrlPath + "waypoints.txt",
                   baseFilePath + "\\waypoints.txt", progressBar1);

                Util.DownloadFile(baseUrlPath + "waypointsTable.txt",
                   baseFilePath + "\\waypointsTable.txt", progressBar1);

                if (this.comm.IsOpen)
                {
                    this.mapthread = null;
                    if (mapthread == null)
                    {
                        // Parsing and the first header write run off the UI thread; all later
                        // packets are sent from comm_DataReceived.
                        mapthread = new Thread(ReadAndSendMaps);
                        mapthread.Start();
                    }
                }
            }
            catch (Exception exp)
            {

            }
        }

        /// <summary>
        /// Reads the three downloaded files into courses, waypoints and waypointsTable, then writes
        /// the first course header. Each device reply then moves the upload on. An empty course
        /// list throws on courses[0] and shows the error in a message box.
        /// </summary>
        public void ReadAndSendMaps()
        {
            string filenameWaypoint = baseFilePath + "\\waypoints.txt";
            string filenameWaypointTable = baseFilePath + "\\waypointsTable.txt";
            string filename = baseFilePath + "\\all.txt";
            try
            {
                StringBuilder builder = ReadMap.GetFileContent(filename);
                // Replaces CRLF with '*' and splits on it, so each element is one line. A file
                // ending in CRLF gives an empty last element.
                String fileStr = builder.Replace("\r\n", "*").ToString();
                builder.Clear();
                this.allHolesStr = fileStr.Split('*');
                fileStr = null;
                readAllHoles(allHolesStr);
                allHolesStr = null;
                label1.Text = "Reading data ...";
                builder = ReadMap.GetFileContent(filenameWaypoint);
                fileStr = builder.Replace("\r\n", "*").ToString();
                builder.Clear();
                this.allWaypointStr = fileStr.Split('*');
                fileStr = null;
                readAllWaypoint(allWaypointStr);
                allHolesStr = null;
                builder = ReadMap.GetFileContent(filenameWaypointTable);
                fileStr = builder.Replace("\r\n", "*").ToString();
                builder.Clear();
                this.allWaypointTableStr = fileStr.Split('*');
                fileStr = null;
                readWaypointTable(allWaypointTableStr);
                allWaypointTableStr = null;

                //step1 command
                course_index = 0;
                // Builds the first course's packets into command; course_index must be 0 so the
                // first header carries index 0.
                getCourseCommands(courses[course_index]);
                comm.Write(command.Header, 0, command.Header.Length);
                label1.Text = "Update Golf Course...";
            }
            catch (Exception excep)
            {
                MessageBox.Show(excep.Message, "2");
            }
        }

        /// <summary>
        /// Keeps only lines with exactly two comma fields, storing the second field, and cuts them
        /// into lists of 14. For example, 30 such lines give lists of 14, 14 and 2.
        /// </summary>
        private void readWaypointTable(String[] waypointTableStr)
        {
            int index = 0;
            List<String> list = new List<String>();
            int size = waypointTableStr.Count();
            String[] strs;
            long waypointSize = 0;
            int m = 0;
            for (int i = 0; i < size; i++)
            {
                try
                {
                    index++;
                    strs = waypointTableStr[i].Split(',');
                    if (strs.Count() > 0)
                    {
                        if (strs.Count() == 2)
                        {
                            list.Add(strs[1]);
                            m = m + 1;
                            waypointSize = waypointSize + 1;
                        }
                        // After the 14th entry the list is stored and a new one begun.
                        if (m > 13)
                        {
                            waypointsTable.Add(list);
                            list = null;
                            list = new List<string>();
                            m = 0;
                        }
                        // The last line always stores the current list, even if it holds fewer
                        // than 14 entries.
                        if (i == size - 1)
                        {
                            waypointsTable.Add(list);

                        }
                        strs = null;
                    }
                }
                catch (Exception exp)
                {
                    MessageBox.Show(exp.Message, "11");
                }
            }
            this.isEnd = true;
            waypointTableStr = null;
        }

        /// <summary>
        /// Groups waypoint lines. A 21-field line starts a group and stores fields 1 to 20 as its
        /// header; 3-field lines add waypoint rows. A group is stored when the next 21-field line
        /// comes after at least one waypoint row, or at the last line.
        /// </summary>
        private void readAllWaypoint(String[] allWaypointsStr)
        {
            String holeName = "";
            int index = 0;
            List<String[]> list = new List<String[]>();
            int size = allWaypointsStr.Count();
            String[] strs;
            long waypointSize = 0;
            String errorMsg = "";
            bool isTrigger = false;

            for (int i = 0; i < size; i++)
            {
                try
                {
                    index++;
                    strs = allWaypointsStr[i].Split(',');
                    if (strs.Count() > 0)
                    {
                        // Header line: the current group is stored only if a 3-field row has been
                        // added since the last store.
                        if (strs.Count() == 21)
                        {
                            if (isTrigger)
                            {
                                errorMsg = errorMsg + list[0][0] + "\r\n";
                                waypoints.Add(list);
                                list = null;
                                list = new List<string[]>();
                                waypointSize = waypointSize + 1;
                            }
                            try
                            {
                                // All 20 header values must parse as floats; otherwise the header
                                // is not added and the name goes into errorMsg with a '#'.
                                for (int j = 1; j < 21; j++)
                                {
                                    float.Parse(strs[j]);
                                }
                                holeName = strs[0];
                                String[] headerValues = new String[20];

                                for (int j = 1; j < 21; j++)
                                {
                                    headerValues[j - 1] = strs[j];
                                }
                                list.Add(headerValues);
                            }
                            catch (Exception exp)
                            {
                                errorMsg = errorMsg + "#" + strs[0] + "\r\n";
                            }
                        }
                        else if (strs.Count() == 3)
                        {
                            // Both values must parse as floats, or the exception reaches the outer
                            // catch and a message box. The whole 3-field array is stored, so index
                            // 0 is the type name.
                            for (int j = 1; j < 3; j++)
                            {
                                float.Parse(strs[j]);
                            }
                            list.Add(strs);
                            isTrigger = true;
                        }
                        else
                        {
                            // Lines with any other field count are skipped and noted with '$' and
                            // the current group count.
                            errorMsg = errorMsg + "$" + waypointSize + "\r\n";
                        }
                        // The last line, even a blank one, stores the group that is still open.
                        if (i == size - 1)
                        {
                            waypoints.Add(list);
                            waypointSize = waypointSize + 1;
                        }
                        strs = null;
                    }
                }
                catch (Exception exp)
                {
                    MessageBox.Show(exp.Message, "11");
                }
            }
            this.isEnd = true;
            allWaypointsStr = null;
        }
        //get all
        private void readAllHoles(String[] allHolesStr)
        {
            // Groups course lines by their first field. A group is kept only when it holds exactly
            // 9 or 18 valid rows; a valid row has 9 fields with fields 2 to 8 parsing as floats.
            // For example, 18 valid rows then a new name store one course, while 17 rows are
            // dropped.
            String holeName = "";
            int index = 0;
            List<String[]> list = new List<String[]>();
            int size = allHolesStr.Count();
            String[] strs;

            for (int i = 0; i < size; i++)
            {
                try
                {
                    index++;
                    strs = allHolesStr[i].Split(',');
                    if (strs.Count() > 0)
                    {
                        // A change of first field closes the current group; the first line always
                        // does, since holeName starts empty.
                        if (!strs[0].Equals(holeName))
                        {
                            if (list.Count == 9 || list.Count == 18)
                            {
                                courses.Add(list);
                            }
                            list = null;
                            list = new List<string[]>();

                        }
                        if (strs.Count() == 9)
                        {
                            try
                            {
                                // Invalid rows are skipped silently, which can leave a course with
                                // a row count other than 9 or 18, and then the course is dropped.
                                float.Parse(strs[2]);
                                float.Parse(strs[3]);
                                float.Parse(strs[4]);
                                float.Parse(strs[5]);
                                float.Parse(strs[6]);
                                float.Parse(strs[7]);
                                float.Parse(strs[8]);
                                list.Add(strs);
                            }
                            catch (Exception exp)
                            {

                            }
                        }
                        // The last line closes the final group under the same 9-or-18 rule.
                        if (i == size - 1)
                        {
                            if (list.Count == 9 || list.Count == 18)
                                courses.Add(list);

                        }
                        holeName = strs[0];
                        strs = null;
                    }
                }
                catch (Exception exp)
                {
                    MessageBox.Show(exp.Message, "11");
                }
            }
            this.isEnd = true;
            allHolesStr = null;
            // Resets the progress bar the downloads used.
            this.progressBar1.Value = 0;
        }

        /// <summary>
        /// Packs one table list into a single FUNCTION_WAYPOINTTABLE_SEND packet: each entry is
        /// parsed as a long, turned into bytes by Util.long2Byte, and joined. The length is
        /// WAYPOINT_LOCATION_LENGTH times the entry count plus 3, so 14 entries give 14 *
        /// WAYPOINT_LOCATION_LENGTH + 3.
        /// </summary>
        private void getwaypointTableCommands(List<String> list)
        {
            int x = 0;
            this.holes = "";
            command.Holes.Clear();
            // Only counted here; the count does not affect the packet.
            this.courseCount += list.Count();
            //waypoint table
            for (int i = 0; i < list.Count(); i++)
            {
                this.locationStr = Encoding.GetEncoding("iso-8859-1").GetString(Util.long2Byte(long.Parse(list[i])));
                this.holes = this.holes +
                locationStr;
                x = x + 1;

            }
            command.Holes.Add(Util.getCommandStr((Constant.WAYPOINT_LOCATION_LENGTH * x + 3), FUNCTION_WAYPOINTTABLE_SEND, holes));

        }

        /// <summary>
        /// Builds a waypoint header and its packets from one group. list[0] must hold at least 20
        /// values: 18 per-hole counts, sent as bytes, then two floats. Each later row becomes a
        /// type code byte plus two ints.
        /// </summary>
        private void getWaypointCommands(List<String[]> list)
        {
            bool isTrigger = false;
            int x = 0;
            string index = "";
            this.holes = "";
            // Each count must parse as a byte (0 to 255), or byte.Parse throws.
            for (int j = 0; j < 18; j++)
            {
                waypointNumPerHole[j] = byte.Parse(list[0][j]);
            }
            // Header values 18 and 19 are sent as floats after the 18 count bytes.
            index = Util.float2byteStr(float.Parse(list[0][18])) + Util.float2byteStr(float.Parse(list[0][19]));
            parStr = Encoding.GetEncoding("iso-8859-1").GetString(waypointNumPerHole);
            header = parStr + index;
            command.Header = Util.getCommandStr(Constant.WAYPOINT_HEADER_LENGTH, FUNCTION_WAYPOINT_HEADER, header);
            command.Holes.Clear();
            //waypoint table
            byte[] byHoleType = new byte[1];
            string holestrs = "";
            for (int i = 1; i < list.Count(); i++)
            {
                // Type names map to codes 0 to 24. An unknown name keeps the code of the row
                // before, since byHoleType is reused.
                switch (list[i][0])
                {
                    case "tee":
                        byHoleType[0] = 0;
                        break;
                    case "Rd_f":
                        byHoleType[0] = 1;
                        break;
                    case "Rd_b":
                        byHoleType[0] = 2;
                        break;
                    case "Ld_f":
                        byHoleType[0] = 3;
                        break;
                    case "Ld_b":
                        byHoleType[0] = 4;
                        break;
                    case "W1_f":
                        byHoleType[0] = 5;
                        break;
                    case "W1_b":
                        byHoleType[0] = 6;
                        break;
                    case "W2_f":
                        byHoleType[0] = 7;
                        break;
                    case "W2_b":
                        byHoleType[0] = 8;
                        break;
                    case "W3_f":
                        byHoleType[0] = 9;
                        break;
                    case "W3_b":
                        byHoleType[0] = 10;
                        break;
                    case "W4_f":
                        byHoleType[0] = 11;
                        break;
                    case "W4_b":
                        byHoleType[0] = 12;
                        break;
                    case "W5_f":
                        byHoleType[0] = 13;
                        break;
                    case "W5_b":
                        byHoleType[0] = 14;
                        break;
                    case "B1_f":
                        byHoleType[0] = 15;
                        break;
                    case "B1_b":
                        byHoleType[0] = 16;
                        break;
                    case "B2_f":
                        byHoleType[0] = 17;
                        break;
                    case "B2_b":
                        byHoleType[0] = 18;
                        break;
                    case "B3_f":
                        byHoleType[0] = 19;
                        break;
                    case "B3_b":
                        byHoleType[0] = 20;
                        break;
                    case "B4_f":
                        byHoleType[0] = 21;
                        break;
                    case "B4_b":
                        byHoleType[0] = 22;
                        break;
                    case "B5_f":
                        byHoleType[0] = 23;
                        break;
                    case "B5_b":
                        byHoleType[0] = 24;
                        break;
                }
                x = x + 1;
                holestrs = Encoding.GetEncoding("iso-8859-1").GetString(byHoleType);

                // Row values 1 and 2 must be whole numbers here, even though readAllWaypoint only
                // checked that they parse as floats.
                holes = holes +
                holestrs
                +
                Util.int2ByteStr(int.Parse(list[i][1])) +
                Util.int2ByteStr(int.Parse(list[i][2]));
                isTrigger = true;
                // Rows start at index 1, so the first packet holds rows 1 to 10 and each later one
                // the next 10. With 23 rows, packets are cut at rows 10 and 20, and the last 3 are
                // sent after the loop.
                if (i % 10 == 0)
                {
                    command.Holes.Add(Util.getCommandStr((Constant.WAYPOINT_HOLE_LENGTH * x + 3), FUNCTION_WAYPOINT_SEND, holes));
                    holes = "";
                    x = 0;
                    isTrigger = false;
                }
            }
            // Sends any rows left after the last full packet of 10.
            if (isTrigger)
            {
                command.Holes.Add(Util.getCommandStr((Constant.WAYPOINT_HOLE_LENGTH * x + 3), FUNCTION_WAYPOINT_SEND, holes));
            }
        }

        /// <summary>
        /// Builds a course header and nine hole packets from one course. The list is padded to 18
        /// rows in place, and holes are packed two per packet, so each packet covers holes 2k+1 and
        /// 2k+2.
        /// </summary>
        private void getCourseCommands(List<String[]> list)
        {
            // Course index field for the header and every odd-hole packet; it uses course_index,
            // so that must be set before the call.
            this.indexStr = Encoding.GetEncoding("iso-8859-1").GetString(Util.int2Byte(course_index + perSize));
            // Header holds the index and the first two fields of the first row.
            header = indexStr + list[0][0] + list[0][1];
            command.Header = Util.getCommandStr(Constant.COURSE_MAP_HEADER_LENGTH, FUNCTION_COURSE_HEADER, header);
            command.Holes.Clear();
            int size = list.Count;
            //Holes fill to 18
            for (int j = size; j < 18; j++)
            {
                // Padding adds the same defStr array, not copies, and stays in the course list, so
                // a later call on the same list finds 18 rows already.
                list.Add(defStr);
            }

            for (int i = 0; i < list.Count(); i++)
            {
                // Hole numbers run from 1 to 18, one byte each.
                this.holebyte[0] = (byte)(i + 1);
                this.holeStr = Encoding.GetEncoding("iso-8859-1").GetString(this.holebyte);
                // Par outside 0 to 9 is written back as "0". For padding rows this changes the
                // shared defStr itself from "-1" to "0". Text that is not a number makes
                // Int16.Parse throw.
                if (Int16.Parse(list[i][2]) < 0 || Int16.Parse(list[i][2]) > 9)
                {
                    list[i][2] = "0";
                }
                this.parbyte[0] = byte.Parse(list[i][2]);

                parStr = Encoding.GetEncoding("iso-8859-1").GetString(this.parbyte);
                // Even index, an odd hole number: starts a new packet with index, hole number, par
                // and six floats.
                if (i % 2 == 0)
                {
                    holes = indexStr + this.holeStr + parStr +
                    Util.float2byteStr(float.Parse(list[i][3])) +
                    Util.float2byteStr(float.Parse(list[i][4])) +
                    Util.float2byteStr(float.Parse(list[i][5])) +
                    Util.float2byteStr(float.Parse(list[i][6])) +
                    Util.float2byteStr(float.Parse(list[i][7])) +
                    Util.float2byteStr(float.Parse(list[i][8]));

                }
                else
                {
                    // Odd index, an even hole number: adds only par and six floats, with no hole
                    // number, then the pair is sent as one packet.
                    holes = holes + parStr
                     + Util.float2byteStr(float.Parse(list[i][3]))
                    + Util.float2byteStr(float.Parse(list[i][4])) +
                    Util.float2byteStr(float.Parse(list[i][5])) +
                    Util.float2byteStr(float.Parse(list[i][6])) +
                    Util.float2byteStr(float.Parse(list[i][7])) +
                    Util.float2byteStr(float.Parse(list[i][8]));

                    command.Holes.Add(Util.getCommandStr(Constant.COURSE_MAP_HOLE_LENGTH, FUNCTION_COURSE_HOLE, holes));
                }
            }
        }

        /// <summary>
        /// Handles a firmware request. The S19 file is downloaded once per run. If the device is in
        /// bootloader mode with the port open, the first 15-byte chunk is written and the rest
        /// follow on each "S". Otherwise the device is told to enter the bootloader and the port is
        /// closed, so that connectGT reopens it.
        /// </summary>
        private void updateFirmware()
        {
            // Resets progress so the percentages count from zero for this transfer.
            firm_has_send = 0;
            percent = 0;
            percent_flag = 0;
            try
            {
                if (!hasDownloadFirm)
                {
                    // File name from index 9 of the server message; it is always saved as
                    // test.S19.
                    Util.DownloadFile(baseUrlPath + sRecieved.Substring(9, sRecieved.Length - 9) + ".S19",
                      baseFilePath + "\\test.S19", progressBar1);
                    hasDownloadFirm = true;
                }
                if (isBoot && comm.IsOpen)
                {
                    // Only the first call in bootloader mode starts a transfer; later calls only
                    // reset the counters.
                    if (!hasUpdateFirm)
                    {
                        firmnum++;
                        label3.Text = "" + firmnum;
                        hasUpdateFirm = true;
                        firmware_content = ReadMap.GetFileContent(baseFilePath + "\\test.S19").ToString();
                        if (firmware_content.Length > 0)
                        {
                            // Each character of the file becomes one byte, matching how
                            // comm_DataReceived counts its progress.
                            allData = Encoding.GetEncoding("iso-8859-1").GetBytes(firmware_content);
                            // First chunk; comm_DataReceived sends the rest each time the device
                            // answers "S".
                            comm.Write(allData, firm_has_send, period_size);
                            firm_has_send += period_size;
                            percent = 0;
                            percent_flag = 0;
                        }
                    }

                }
                else
                {
                    //send end byte
                    label4.Text = "firm end";
                    // Frame with FUNCTION_ENTER_BOOTLOADER, laid out like the start frame in
                    // connectGT.
                    byte[] byteFirmEnd ={0xaa, 0x73, 0x04, 
                        (byte)FUNCTION_ENTER_BOOTLOADER, 0x00, 0x04, 0x55};

                    comm.Write(byteFirmEnd, 0, byteFirmEnd.Length);

                    closecommthread = null;
                    closecommthread = new Thread(new ThreadStart(close));
                    closecommthread.Start();
                    // Makes connectGT wait six seconds and the USB handler ignore the device
                    // leaving.
                    isReboot = true;
                }
            }
            catch (Exception exp)
            {
            }
        }




        /// <summary>
        /// Closes the port after a short delay and starts connectGT on a new thread to reopen it.
        /// After the last firmware chunk it instead notifies the server and ends the process.
        /// </summary>
        private void close()
        {
         
            // Gives the last write time to go out before the port closes.
            System.Threading.Thread.Sleep(100);
            try
            {
                if (this.comm.IsOpen)
                {
                    this.comm.Close();
                }
            }
            catch (Exception exp)
            {
                label4.Text = "close error";
            }
            // Shown until the device is found again.
            label2.Text = "Waiting plug the SWAMI GT";

            isComRecPortName = false;

            // A new connect thread is started even when the process is about to exit below.
            connectthread = null;
            connectthread = new Thread(new ThreadStart(connectGT));
            connectthread.Start();

            // Only after the last firmware chunk: notify the server, close the socket and end the
            // process.
            if (isUpdateFirmEnd)
            {
                socketSend("aa7304090055");
                if (this.m_sock != null && this.m_sock.Connected)
                {
                    this.m_sock.Shutdown(SocketShutdown.Both);
                    this.m_sock.Close();
                }

                Environment.Exit(Environment.ExitCode);
            }
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

    }
}
