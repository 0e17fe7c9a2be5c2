/*
 * A chat line for WPF binding. Sender, text, time and the own and system flags are fixed at
 * creation, while the server id, deletion, like state and a refresh counter can change later and
 * raise PropertyChanged. Setters that feed a computed property also raise the change for that
 * property, so bindings to DisplayText, LikeLabel and LikeColor update too.
 */
using System;
using System.ComponentModel;

namespace GaldaRen.WPF.Models;

public sealed class ChatMessage : INotifyPropertyChanged
{
    public string Sender       { get; init; } = "";
    public string Text         { get; init; } = "";
    public DateTime Timestamp  { get; init; } = DateTime.Now;
    public bool IsOwn          { get; init; }
    public bool IsSystem       { get; init; }

    private ulong _serverMessageId;
    /// <summary>
    /// Like every setter in this class, this raises PropertyChanged even when the new value equals
    /// the old one.
    /// </summary>
    public ulong ServerMessageId
    {
        get => _serverMessageId;
        set { _serverMessageId = value; PropertyChanged?.Invoke(this, new(nameof(ServerMessageId))); }
    }

    private int _refreshTick;
    public int RefreshTick
    {
        get => _refreshTick;
        set { _refreshTick = value; PropertyChanged?.Invoke(this, new(nameof(RefreshTick))); }
    }

    /// <summary>
    /// Incrementing RefreshTick gives any binding that depends on it a new value each time, so that
    /// binding re-evaluates.
    /// </summary>
    public void RefreshImages() => RefreshTick++;

    // Verwijderd-status
    private bool _isDeleted;
    public bool IsDeleted
    {
        get => _isDeleted;
        set { _isDeleted = value; PropertyChanged?.Invoke(this, new(nameof(IsDeleted))); PropertyChanged?.Invoke(this, new(nameof(DisplayText))); }
    }

    public string DisplayText => IsDeleted ? "🗑 Nachricht gelöscht." : Text;

    // Likes
    private int  _likeCount;
    private bool _isLikedByMe;

    public int LikeCount
    {
        get => _likeCount;
        set { _likeCount = value; PropertyChanged?.Invoke(this, new(nameof(LikeCount))); PropertyChanged?.Invoke(this, new(nameof(LikeLabel))); }
    }

    public bool IsLikedByMe
    {
        get => _isLikedByMe;
        set { _isLikedByMe = value; PropertyChanged?.Invoke(this, new(nameof(IsLikedByMe))); PropertyChanged?.Invoke(this, new(nameof(LikeColor))); }
    }

    public string LikeLabel => LikeCount > 0 ? $"👍 {LikeCount}" : "👍";
    public string LikeColor  => IsLikedByMe  ? "#3B82F6" : "#3A5070";

    /// <summary>
    /// Timestamp defaults to the local DateTime.Now at creation and formats as 24-hour time, for
    /// example 14:05.
    /// </summary>
    public string TimeString   => Timestamp.ToString("HH:mm");
    /// <summary>
    /// Uppercases the first UTF-16 char of Sender with the invariant culture, so "echo" gives "E";
    /// a null or empty Sender gives "?".
    /// </summary>
    public string AvatarLetter => string.IsNullOrEmpty(Sender) ? "?" : Sender[0].ToString().ToUpperInvariant();

    public event PropertyChangedEventHandler? PropertyChanged;
}
