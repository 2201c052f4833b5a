/*
 * Keeps one process-wide set of gateway settings in a single AppData object, built when the class
 * is initialized and returned by getInstance. The private constructor calls clear, so every field
 * starts at a known default: numbers at zero, reference values null, enumerations at fixed
 * choices. Setters are private, so values change only from inside this class, while callers read
 * the shared instance through the public getters.
 */
using System;
using System.Net;
using Kenwood.Nxipci.Data;

internal class AppData
{
    private AppData()
    {
        clear();
    }

    /// <summary>
    /// Can be called again at any time to reset every setting. Afterwards the addresses, groups,
    /// encryption data, vocoder string and decode array are null, so readers must check them before
    /// use.
    /// </summary>
    public void clear()
    {
        _systemNo = 0;
        _siteNo = 0;
        _consoleId = 0;
        _siteIP = null;
        _sitePort = 0;
        _localIP = null;
        _localPort = 0;
        _groups = null;
        _encryptionData = null;
        _category = NetworkCategory.BRIDGE;
        _channelSpacing = ChannelSpacing.CH_12_5KHZ;
        _vocoders = null;
        _logLevelVocoders = 0;
        // The voice-stream port range defaults to 5000 through 15000, with both ends set together.
        _beginRtpPort = 5000;
        _endRtpPort = 15000;
        _sysType = SystemType.CONVENTIONAL_TIER_II;
        _ranDecode = null;
        _ranEncode = 0;
    }

    /// <summary>
    /// Returns the stored array itself, not a copy, so changing an element here changes the shared
    /// settings.
    /// </summary>
    public int[] groups
    {
        get { return _groups; }
        private set { _groups = value; }
    }

    public int systemNo
    {
        get { return _systemNo; }
        private set { _systemNo = value; }
    }

    public int siteNo
    {
        get { return _siteNo; }
        private set { _siteNo = value; }
    }

    public int consoleId
    {
        get { return _consoleId; }
        private set { _consoleId = value; }
    }

    public int sitePort
    {
        get { return _sitePort; }
        private set { _sitePort = value; }
    }

    public int localPort
    {
        get { return _localPort; }
        private set { _localPort = value; }
    }

    public IPAddress siteIP
    {
        get { return _siteIP; }
        private set { _siteIP = value; }
    }

    public IPAddress localIP
    {
        get { return _localIP; }
        private set { _localIP = value; }
    }

    public EncryptionData encryptionData
    {
        get { return _encryptionData; }
        private set { _encryptionData = value; }
    }

    public NetworkCategory category
    {
        get { return _category; }
        private set { _category = value; }
    }

    public ChannelSpacing channelSpacing
    {
        get { return _channelSpacing; }
        private set { _channelSpacing = value; }
    }

    public int logLevelVocoders
    {
        get { return _logLevelVocoders; }
        private set { _logLevelVocoders = value; }
    }

    public String vocoders
    {
        get { return _vocoders; }
        private set { _vocoders = value; }
    }

    public int beginRtpPort
    {
        get { return _beginRtpPort; }
        private set { _beginRtpPort = value; }
    }

    public int endRtpPort
    {
        get { return _endRtpPort; }
        private set { _endRtpPort = value; }
    }

    /// <summary>
    /// Like groups, this hands out the shared array rather than a copy.
    /// </summary>
    public byte[] ranDecode
    {
        get { return _ranDecode; }
        private set { _ranDecode = value; }
    }

    public byte ranEncode
    {
        get { return _ranEncode; }
        private set { _ranEncode = value; }
    }

    public SystemType sysType
    {
        get { return _sysType; }
        private set { _sysType = value; }
    }

    /// <summary>
    /// Clears, then reads and checks every setting of the host's startup information. False when a
    /// required one is missing or invalid: an IP that does not parse, a port out of range, an
    /// unknown category, spacing or system type, too many groups, no vocoder list, or no RAN
    /// decode list for the 470 trunking system.
    /// </summary>
    public unsafe bool init(CKenwoodNexedgeStartupInfo* info)
    {
        clear();

        IPAddress ip;
        if (!IPAddress.TryParse(new String(info->siteIP, 0, 16).Split('\0')[0], out ip)) return false;
        siteIP = ip;
        if (!IPAddress.TryParse(new String(info->localIP, 0, 16).Split('\0')[0], out ip)) return false;
        localIP = ip;
        if (!isPort(info->sitePort) || !isPort(info->localPort)) return false;
        sitePort = info->sitePort;
        localPort = info->localPort;
        if (info->beginRtpPort != 0 || info->endRtpPort != 0)
        {
            if (!isPort(info->beginRtpPort) || !isPort(info->endRtpPort) || info->beginRtpPort > info->endRtpPort) return false;
            beginRtpPort = info->beginRtpPort;
            endRtpPort = info->endRtpPort;
        }

        if (!Enum.IsDefined(typeof(NetworkCategory), (int)info->networkCategory)
            || !Enum.IsDefined(typeof(ChannelSpacing), (int)info->channelSpacing)
            || !Enum.IsDefined(typeof(SystemType), (int)info->systemType)) return false;
        category = (NetworkCategory)info->networkCategory;
        channelSpacing = (ChannelSpacing)info->channelSpacing;
        sysType = (SystemType)info->systemType;

        systemNo = info->systemNo;
        siteNo = info->siteNo;
        consoleId = info->consoleId;

        if (info->groupCount > 16 || info->ranDecodeCount > 16 || info->encryptionDataLength > 8) return false;
        groups = new int[info->groupCount];
        for (int i = 0; i < groups.Length; i++) groups[i] = info->groups[i];

        if (info->vocoders == 0) return false;
        vocoders = new String((sbyte*)info->vocoders);
        if (vocoders.Length == 0) return false;
        logLevelVocoders = info->logLevelVocoders;

        if (info->ranDecodeCount > 0)
        {
            ranDecode = new byte[info->ranDecodeCount];
            for (int i = 0; i < ranDecode.Length; i++) ranDecode[i] = info->ranDecode[i];
        }
        else if (sysType == SystemType.NxiPci470DlisTrunking)
        {
            return false;
        }
        ranEncode = info->ranEncode;

        if (info->encryptionDataLength > 0)
        {
            byte[] data = new byte[info->encryptionDataLength];
            for (int i = 0; i < data.Length; i++) data[i] = info->encryptionData[i];
            encryptionData = new EncryptionData(info->encryptionKey, data);
        }

        return true;
    }

    private static bool isPort(int port)
    {
        return port > 0 && port <= 65535;
    }

    /// <summary>
    /// Writes every setting on its own debug line.
    /// </summary>
    public void print()
    {
        if (Logger.getInstance().getLevel() < Logger.Level.L_DEBUG)
        {
            return;
        }

        Logger logger = Logger.getInstance();
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: systemNo ({0})", systemNo));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: siteNo ({0})", siteNo));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: consoleId ({0})", consoleId));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: site ({0}:{1})", siteIP, sitePort));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: local ({0}:{1})", localIP, localPort));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: groups ({0})", groups == null ? "" : String.Join(",", groups)));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: encryption key ({0})", encryptionData == null ? "none" : encryptionData.key.ToString()));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: category ({0})", category));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: channelSpacing ({0})", channelSpacing));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: vocoders ({0})", vocoders));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: logLevelVocoders ({0})", logLevelVocoders));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: rtp ports ({0} - {1})", beginRtpPort, endRtpPort));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: sysType ({0})", sysType));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: ranDecode ({0})", ranDecode == null ? "" : String.Join(",", ranDecode)));
        logger.write(Logger.Level.L_DEBUG, String.Format("AppData: ranEncode ({0})", ranEncode));
    }

    /// <summary>
    /// Always returns the same object, which the static initializer created before this call could
    /// run.
    /// </summary>
    public static AppData getInstance()
    {
        return instance;
    }

    private int _systemNo;
    private int _siteNo;
    private int _consoleId;
    private IPAddress _siteIP;
    private int _sitePort;
    private IPAddress _localIP;
    private int _localPort;
    private int[] _groups;
    private EncryptionData _encryptionData;
    private NetworkCategory _category;
    private ChannelSpacing _channelSpacing;
    private String _vocoders;
    private int _logLevelVocoders;
    private int _beginRtpPort;
    private int _endRtpPort;
    private byte[] _ranDecode;
    private byte _ranEncode;
    private SystemType _sysType;
    /// <summary>
    /// Created eagerly, so the constructor and its clear call run exactly once per application
    /// domain.
    /// </summary>
    private static AppData instance = new AppData();
}
