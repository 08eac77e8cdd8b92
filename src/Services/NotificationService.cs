/*
 * Hands title and message to the balloon callback given to Initialize; before that, Notify does
 * nothing.
 */
using System;

namespace PrideVio.Services;

internal static class NotificationService
{
    private static Action<string, string>? _showBalloon;

    public static void Initialize(Action<string, string> showBalloon)
        => _showBalloon = showBalloon;

    public static void Notify(string title, string message)
        => _showBalloon?.Invoke(title, message);
}
