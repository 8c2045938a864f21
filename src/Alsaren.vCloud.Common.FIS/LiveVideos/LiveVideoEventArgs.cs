/*
 * Carries the data for one live video command: terminal and user ids, the screen and camera
 * channels, the command type and a log path. Only CombinationUrl can be changed after
 * construction.
 */
using System;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.LiveVideos;

/// <summary>
/// Pairs a channel id with its URL; neither value can change after construction.
/// </summary>
public class ChannelData
{
    public string ChannelId { get; }

    public string Url { get; }

    public ChannelData(string id, string url)
    {
        ChannelId = id;
        Url = url;
    }
}

public class LiveVideoEventArgs : EventArgs
{
    public string TerminalId { get; }

    public string UserId { get; }

    public ChannelData TerminalChannel { get; }

    public ChannelData CammeraChannel { get; }

    public string CombinationUrl { get; set; }

    public LiveVideoCommandType CommandType { get; }

    public string LogPath { get; }

    readonly ClientLeaf _leaf;

    string _terminalName;

    readonly LoginSource _userSource;
    readonly LoginSource _terminalSource;

    internal LiveVideoEventArgs(ClientLeaf leaf, string terminalId, string userId,
        LoginSource userSource, LoginSource terminalSource,
        ChannelData terminalChannel, ChannelData cammeraChannel, LiveVideoCommandType commandType, string terminalName,
        string logPath = "")
    {
        _leaf = leaf;
        TerminalId = terminalId;
        UserId = userId;
        _userSource = userSource;
        _terminalSource = terminalSource;
        TerminalChannel = terminalChannel;
        CammeraChannel = cammeraChannel;
        CommandType = commandType;
        LogPath = logPath;
        _terminalName = terminalName;
    }

    /// <summary>
    /// Leaves both channels, the terminal name and the log path null, and the user source at its
    /// default.
    /// </summary>
    internal LiveVideoEventArgs(ClientLeaf leaf, string terminalId, string userId,
        LoginSource terminalSource, LiveVideoCommandType commandType)
    {
        _leaf = leaf;
        TerminalId = terminalId;
        UserId = userId;
        _terminalSource = terminalSource;
        CommandType = commandType;
    }
}
