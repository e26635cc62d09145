/*
 * Defines the notifier contract: a request describing one notification, the result a backend
 * reports, and flags saying which features a backend supports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Platform.Notify;

public enum Urgency { Low, Normal, Critical }

/// <summary>
/// These are bit flags, so capabilities combine with |, and None is the empty set.
/// </summary>
[Flags]
public enum NotifierCaps
{
    None      = 0,
    Actions   = 1 << 0,   // 原生操作按钮
    Icon      = 1 << 1,   // 独立图标快路径
    Sound     = 1 << 2,
    Title     = 1 << 3,
}

public sealed record NotifyAction(string Id, string Label);

public sealed record NotificationRequest(
    string Title,
    string Body,
    Urgency Urgency = Urgency.Normal,
    string? Icon = null,
    IReadOnlyList<NotifyAction>? Actions = null,
    string? Tag = null,
    // Critical 不自动关闭
    string? Sound = null,   // 系统内置音效语义名，非任意文件
    bool AutoDismiss = true,
    bool ShowCloseButton = false    // 内置 toast 是否绘制关闭按钮（主动提醒用）
);

/// <summary>
/// Delivered 不保证横幅实际显示；FilePath: 后端写出的本地文件路径（FileLog）
/// </summary>
public sealed record NotifyResult(
    bool Delivered,             // 已投递：承诺投递/确认
    string? ActionId = null,    // 用户点击触发的 NotifyAction.Id
    string? FilePath = null)    // 后端写出的本地文件路径（FileLog）
{
    /// <summary>
    /// Shared instances: DeliveredNoAction has no action id or file path, and NotDelivered has
    /// Delivered false.
    /// </summary>
    public static NotifyResult DeliveredNoAction { get; } = new(true);
    public static NotifyResult NotDelivered { get; } = new(false);
}

public interface INotifier
{
    /// <summary>
    /// The features this backend supports, as a combination of flags.
    /// </summary>
    NotifierCaps Caps { get; }

    /// <summary>
    /// 静默跳过 / 未投递 / 失败时降级；任何
    /// 情况下都不抛异常到调用方。
    /// </summary>
    Task<NotifyResult> NotifyAsync(
        NotificationRequest req, CancellationToken ct = default);
}
