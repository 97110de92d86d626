using System;
using System.Text;

namespace LocalCraftFromStoragePrime;

/// <summary>The Store Nearby label text and the button width that fits it.</summary>
internal static class DepositLabel
{
    internal const string DefaultText = "Store Nearby";
    internal const int MaxLength = 32;

    // Trimmed, without control characters, at most MaxLength characters; blank gives a square button.
    internal static string Normalize(string value)
    {
        if (value == null) return DefaultText;
        var builder = new StringBuilder(value.Length);
        foreach (char c in value) if (!char.IsControl(c)) builder.Append(c);
        string text = builder.ToString().Trim();
        if (text.Length <= MaxLength) return text;
        // When the cut would end on a high surrogate, one character less is kept so a surrogate
        // pair is never split; TrimEnd then drops spaces the cut exposes. A 40-character text
        // keeps 32 characters, or 31.
        return text.Substring(0, char.IsHighSurrogate(text[MaxLength - 1]) ? MaxLength - 1 : MaxLength).TrimEnd();
    }

    internal static bool IsPositiveFinite(float value) => value > 0f && !float.IsInfinity(value);

    // The size to keep once auto-sizing is off: the largest auto size when there was one.
    internal static float FixedFontSize(bool autoSizing, float fontSize, float fontSizeMax)
        => autoSizing && IsPositiveFinite(fontSizeMax) ? fontSizeMax : fontSize;

    // A button with no text is square.
    internal static float GetMinimumWidth(float height) => height;

    internal static bool TryFitWidth(float minimumWidth, float panelWidth, float desiredWidth, out float width)
    {
        width = 0f;
        // NaN fails every comparison, so NaN, zero, negative or infinite bounds are rejected. A
        // minimum wider than the panel is rejected too, and width stays 0 on every false return.
        if (!IsPositiveFinite(minimumWidth) || !IsPositiveFinite(panelWidth) || minimumWidth > panelWidth || float.IsNaN(desiredWidth)) return false;
        // The desired width is clamped between the bounds; minimum 30, panel 200 and desired 250
        // give 200.
        width = Math.Min(Math.Max(desiredWidth, minimumWidth), panelWidth);
        return true;
    }
}
