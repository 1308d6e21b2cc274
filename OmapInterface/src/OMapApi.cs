namespace OmapInterface
{
    /// <summary>
    /// The base that OMapApiRealize realizes: the Win32 message, the command ids sent to the
    /// viewer's window omapWin, the registration state, and two helpers the send methods use.
    /// </summary>
    public abstract class OMapApi
    {
        public const int WM_COPYDATA = 0x004A;
        public const int OMAP_WIN_API_FLAG = 0x4F4D; //!< wParam of every API message
        public const string APP_CLASS_NAME = "OMapApiTest"; //!< 11 characters: cbData 24 with the zero

        // dwData packs (appId << 16) | command, so each id fits in 16 bits.
        public const int OMAP_WIN_CMD_REGISTER = 1;
        public const int OMAP_WIN_CMD_GET_VERSION = 2;
        public const int OMAP_WIN_CMD_SET_LATLNG = 3;
        public const int OMAP_WIN_CMD_LATLNG_GEOCODE = 4;
        public const int OMAP_WIN_CMD_SET_MAP_LOCATION = 5;
        public const int OMAP_WIN_CMD_SET_MAP_LOCATION_EXT = 6;
        public const int OMAP_WIN_CMD_CLEAN_TMP_OBJ = 7;
        public const int OMAP_API_CMD_SET_OBJ = 20000;
        public const int OMAP_API_CMD_GET_OBJ_LIST = 20001;
        public const int OMAP_API_CMD_GET_OBJ = 20002;
        public const int OMAP_API_CMD_DEL_OBJ = 20003;
        public const int OMAP_API_CMD_GET_SEL_LIST = 20004;
        public const int OMAP_API_CMD_SRH_OBJ = 20005;
        public const int OMAP_API_CMD_GET_STATUS_INFO = 20006;
        // Viewers older than 621 refuse these four (CmdCheck).
        public const int OMAP_API_CMD_SET_BTN = 20007;
        public const int OMAP_API_CMD_GET_MAP_DATA = 20100;
        public const int OMAP_API_CMD_SET_SYS_COOR_POINT = 20101;
        public const int OMAP_API_CMD_GET_SYS_COOR_INFO = 20102;

        protected int M_iAppID; //!< id the viewer gave at registration. 0-not registered
        protected int M_iOmapVer; //!< viewer version
        protected ushort[] M_wsAppClassName = new ushort[100];

        /// <summary>
        /// -5 (unsupported) and -6 are handed back to the caller, not taken as a lost registration.
        /// </summary>
        protected static bool IS_OMAP_API_INTERRUPT_ERR(int ret)
        {
            return ret == -5 || ret == -6;
        }

        protected static int OMAP_ALIGN_8_BYTE(int n)
        {
            return (n + 7) & ~7;
        }
    }
}
