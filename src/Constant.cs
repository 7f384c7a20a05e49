namespace SWAMIHelper2
{
    class Constant
    {
        public static int HEADER1=0xAA;
        public static int HEADER2=0x73;
        public static int END=0x55;
        /// <summary>
        /// 75 * 200 = 15000 bytes.
        /// </summary>
        public static int MAX_COURSE_SIZE = (75*200);//球场数据大小
        //判断大小、草杂
        //成功时，接收检查大小、草杂
        //成功时，下传球场固件头，失败则跳上一流程，即失败则无法继续执行
        //成功时，传球场固件洞。成功则继续，失败则重发。重发多次后返回server失败
        //成功时传球场固件尾，失败则重发。重发多次后返回server失败
        //成功时传球场固件EEPROM结束符。成功则返回server 成功，失败则重发，重发多次后返回server失败
        public const int START_GET_CONNECT = 0X30;//0x30 Server下传检查USB连接状态
        /// <summary>
        /// The course steps run in this order: connection check 0x30, header 0x31, each hole 0x32,
        /// end 0x33, then the all-done code 0x34. Only after the connection check succeeds may the
        /// header be sent, and a header failure stops the transfer. Hole, end and all-done steps
        /// are resent on failure and reported as failed to the server after repeated failures.
        /// </summary>
        public const int SEND_COURSE_HEADER = 0x31;
        public const int SEND_COURSE_HOLE = 0x32;
        public const int SEND_COURSE_END = 0x33;
        public const int SEND_COURSE__ALL_END = 0x34;

        /// <summary>
        /// Byte lengths of each course packet. They must match what the device expects for each
        /// command code.
        /// </summary>
        public const int COURSE_MAP_HEADER_LENGTH = 25;//球场头地图字节长度
        public const int COURSE_MAP_HOLE_LENGTH = 56;//球场洞地图字节长度
        public const int COURSE_MAP_END_LENGTH = 5;//球场头洞地图结尾字节长度
        public const int COURSE_AT_ALL_LENGTH = 5;//球场数据全部传输结束字节长度


        //poi
        public const int CHECK_WAYPOINT = 0X60;
        /// <summary>
        /// The waypoint codes 0x60 to 0x66 mirror the course sequence in the 0x6x range. The two
        /// table codes start the table download and report its result.
        /// </summary>
        public const int SEND_WAYPOINT_HEADER = 0x61;
        public const int SEND_WAYPOINT_HOLE = 0x62;
        public const int SEND_WAYPOINT_END = 0x63;
        public const int SEND_WAYPOINT__ALL_END = 0x64;
        public const int AT_WAYPOINT_TABLE = 0x65;
        public const int AT_WAYPOINT_END = 0x66;
        /// <summary>
        /// Byte lengths of each waypoint packet. Like the course lengths, changing one without the
        /// device side breaks framing.
        /// </summary>
        public const int WAYPOINT_LOCATION_LENGTH = 4;//下传码值长度
        public const int WAYPOINT_HEADER_LENGTH = 29;//POI头地图字节长度
        public const int WAYPOINT_HOLE_LENGTH = 5;//POI洞地图字节长度
        public const int WAYPOINT_MAP_END_LENGTH = 5;//POI头洞地图结尾字节长度
        public const int WAYPOINT_AT_ALL_LENGTH = 5;//POI数据全部传输结束字节长度
        //检查POI
        //成功，下传码值
        //成功，POI表下传开始指令
        //成功，POI表下传结果返回server
        public const int WAYPOINT_CHECK_LENGTH = 5;//检查POI结尾字节长度
        public const int WAYPOINTTABLE_AT_ALL_LENGTH = 5;//POI表下传结果返回server字节长度

        /// <summary>
        /// Waypoint name keys used to match map text exactly, case included. The suffix _f marks
        /// the front and _b the back of each slope, water or bunker hazard, numbered 1 to 5.
        /// </summary>
        public const string WAYPOINT_TEE = "tee";//POI 打球区
        public const string WAYPOINT_RD_F = "Rd_f";//POI 右坡正面
        public const string WAYPOINT_RD_B = "Rd_b";//POI 右坡背面
        public const string WAYPOINT_LD_F = "Ld_f";//POI 左坡正面
        public const string WAYPOINT_LD_B = "Ld_b";//POI 左坡背面
        public const string WAYPOINT_W1_F = "W1_f";//POI 水域1正面
        public const string WAYPOINT_W1_B = "W1_b";//POI 水域1背面
        public const string WAYPOINT_W2_F = "W2_f";//POI 水域2正面
        public const string WAYPOINT_W2_B = "W2_b";//POI 水域2背面
        public const string WAYPOINT_W3_F = "W3_f";//POI 水域3正面
        public const string WAYPOINT_W3_B = "W3_b";//POI 水域3背面
        public const string WAYPOINT_W4_F = "W4_f";//POI 水域4正面
        public const string WAYPOINT_W4_B = "W4_b";//POI 水域4背面
        public const string WAYPOINT_W5_F = "W5_f";//POI 水域5正面
        public const string WAYPOINT_W5_B = "W5_b";//POI 水域5背面
        public const string WAYPOINT_B1_F = "B1_f";//POI 沙坑1正面
        public const string WAYPOINT_B1_B = "B1_b";//POI 沙坑1背面
        public const string WAYPOINT_B2_F = "B2_f";//POI 沙坑2正面
        public const string WAYPOINT_B2_B = "B2_b";//POI 沙坑2背面
        public const string WAYPOINT_B3_F = "B3_f";//POI 沙坑3正面
        public const string WAYPOINT_B3_B = "B3_b";//POI 沙坑3背面
        public const string WAYPOINT_B4_F = "B4_f";//POI 沙坑4正面
        public const string WAYPOINT_B4_B = "B4_b";//POI 沙坑4背面
        public const string WAYPOINT_B5_F = "B5_f";//POI 沙坑5正面
        public const string WAYPOINT_B5_B = "B5_b";//POI 沙坑5背面

        /// <summary>
        /// Device model check values, 0x00 to 0x02.
        /// </summary>
        public const int CHECK_HYBRID = 0x02;
        public const int CHECK_GT = 0x01;
        public const int CHECK_SPORT = 0x00;


    }
}
