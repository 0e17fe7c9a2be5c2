/*
 * Declares an immutable record that bundles one channel's settings as a single value: identifiers,
 * name, description, password, user limit, type, role levels, icon, banner and text color.
 */
using System.Windows;
using System.Windows.Controls;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.ViewModels;
using Microsoft.Win32;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Views;

/// <summary>
/// The trailing parameters are optional: the three roles default to Guest, URLs and TextColor to
/// empty, BannerData to null and BannerExt to "png".
/// </summary>
public sealed record ChannelDialogResult(
    ushort  ChannelId,
    ushort  ParentId,
    string  Name,
    string  Description,
    string  Password,
    ushort  MaxUsers,
    bool    IsPermanent,
    ChannelType Type,
    bool    IsLogChannel,
    bool    IsEdit,
    UserRole RequiredRole = UserRole.Guest,
    UserRole WriteRole    = UserRole.Guest,
    UserRole ViewRole     = UserRole.Guest,
    string   IconUrl      = "",
    // ── Banner ──────────────────────────────────────────────────────
    string   BannerUrl    = "",
    byte[]   BannerData   = null,
    string   BannerExt    = "png",
    // ── Per-channel text color ──────────────────────────────────────
    string   TextColor    = "");
