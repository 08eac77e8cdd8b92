/*
 * Represents one clipboard history item, text or image, with the preview and age labels shown for
 * it.
 */
using System;
using System.Windows.Media.Imaging;

namespace PrideVio.Services;

public record ClipboardEntry(string Text, DateTime CopiedAt)
{
    public BitmapSource? Image { get; init; }
    public bool IsText => Image == null;

    public string Preview
    {
        get
        {
            if (!IsText) return "[이미지]";
            // Replacing \r\n first turns a Windows line break into one marker, not two.
            var s = Text.Replace("\r\n", "↵ ").Replace("\n", "↵ ").Replace("\r", "↵ ");
            // A 100-character text becomes its first 77 characters plus an ellipsis.
            return s.Length > 80 ? s[..77] + "…" : s;
        }
    }

    public string RelativeTime
    {
        get
        {
            var diff = DateTime.Now - CopiedAt;
            if (diff.TotalSeconds < 60) return "방금 전";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}시간 전";
            return CopiedAt.ToString("MM/dd HH:mm");
        }
    }
}
