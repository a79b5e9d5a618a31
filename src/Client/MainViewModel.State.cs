using System;
using System.Collections.Generic;
using WKRace.Lobbies;
using WKRace.Protocol;

namespace WKRace.Client
{
    sealed partial class MainViewModel : ObservableObject
    {
        // Steam lobby data: the browser and the code lookup filter on these keys
        const string LobbyKeyMark = "wkrace";
        const string LobbyKeyVersion = "wkrace_version";
        const string LobbyKeyCode = "wkrace_code";
        const string LobbyKeyHost = "wkrace_host";
        const string LobbyKeyName = "wkrace_name";
        const string LobbyKeyPublic = "wkrace_public";
        const string LobbyKeyMode = "wkrace_mode";
        const string LobbyKeyRules = "wkrace_rules";
        const string LobbyKeyPlayers = "wkrace_players";
        const string LobbyKeyMax = "wkrace_max";
        const string LobbyKeyRacing = "wkrace_racing";
        const string LobbyKeySegment = "wkrace_segment";
        // each member's role in a Steam lobby: a player takes a seat, a watcher does not
        const string MemberKeyRole = "wkrace_role";
        const string RolePlayer = "player";
        const string RoleWatch = "watch";

        // the notice shown once per version; ClientSettings.NoticeSeen holds the last one seen
        const string NoticeVersion = "0.9.6";
        // the first entry of the microphone list, stored as "" (the system's default)
        const string DefaultMicrophone = "Default microphone";
        // the web store's record of the mod; its latest.version_number is the newest release
        const string ThunderstorePackage = "https://thunderstore.io/api/experimental/package/WKRace/WKRace/";
        const int HandoverSeconds = 30;
        // a chat room keeps what the server keeps: 300 lines, none older than a day
        const int RoomKeepLines = 300;
        const long RoomKeepMs = 24 * 60 * 60 * 1000;

        readonly ClientSettings _settings;
        readonly ServerEndpoint _endpoint;
        readonly VoiceEngine _voice;
        readonly PracticeStore _practiceStore;
        readonly ReplayStore _replayStore;
        // search as soon as the first welcome arrives; used once
        bool _autoSearch;

        // the server link (null = offline) and who the server says we are
        IServerLink _server;
        LinkState _link;
        ClientPhase _phase;
        string _welcomeName;
        int _rating, _wins, _losses;
        string _playerName;
        string _refusedStatus;
        // the game's mod, from its hello (null = not connected)
        string _modVersion, _gameVersion;
        bool _modIncompatible;
        bool _steamAvailable, _steamLinked, _steamRequired, _steamIdentitySent, _startedOver;
        string _steamName;
        string _announcedVersion;
        bool _storeCheckRunning;
        // server clock minus ours, in ms
        long _offsetMs;

        // the match
        MatchFound _match;
        bool _matchActive;
        bool _rankedSolo, _lastWasPractice, _lastWasRankedSolo, _soloSeedTyped, _lastStanding, _serverLost;
        bool _hasMatch, _hasResult, _myDied;
        SoloHost _practice;
        RunRecorder _recorder;
        MatchRoster _roster;
        MatchPaused _paused;
        BanState _banState;
        MatchResult _lastResult;
        // the won match whose run goes on
        Guid _afterWin;
        long _goServerMs, _resumeServerMs;
        DateTime _serverLostAt, _readyDeadline, _searchStarted, _nextStandings, _nextGameCheck, _nextActivity;

        // the lobby
        bool _hasLobby;
        LobbyState _lobbyState;
        uint _lobbyId, _pendingJoin, _pendingWatch;
        DateTime _lobbyExpires, _copiedUntil;
        bool _lobbySegments;
        int _lobbySegmentIndex;
        ConsoleCard _selected;

        // Steam lobbies (a zero host id = the embedded host on this PC)
        LobbyHost _host;
        Steamworks.Data.Lobby? _steamLobby;
        ulong _hostSteamId, _handoverFrom;
        DateTime _handoverUntil;
        bool _steamBusy, _steamWatch, _leavingSteam, _pendingCreate, _creatingSteamLobby;
        MatchMode? _takeoverMode;
        MatchRules _takeoverRules;
        byte _takeoverSegment;

        // spectating
        SpectateStart _watching;
        WatchedLobby _watchedLobby;
        bool _spectateKnown;

        // chat
        bool _chatHasLines, _chatTypingKnown, _typingSent, _globalLeft, _matchLeft, _inMatchRoom;
        byte _typingRoom;
        DateTime _typingSentAt, _chatSilencedUntil;

        // mods (the game's list is null until it is known)
        int _unapprovedCount;
        bool _modsMarked, _modsManager, _verdictBeforeList;
        List<ModEntry> _gameMods, _pendingMods;
        int _pendingModParts, _pendingModNext;
        int _modsOffset, _modsTotal;

        // players online
        ushort _playersOffset;
        int _playersTotal;
        DateTime _playersAskedAt;
        bool _playerList;
        OnlineRowModel _selectedPlayer;
        Profile _profile;
        uint _profileAsked;

        RulesModel _segmentRules;
        bool _voiceAvailable;
    }
}
