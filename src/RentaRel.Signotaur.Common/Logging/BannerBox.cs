/*
 * Draws a framed box of styled text rows on the console, sized to the widest row and at least 60
 * columns wide. Title, Body and Muted tag text with a style. Write draws the borders and padded
 * rows, choosing colours from the ConsoleThemes mode and skipping colour changes when colours are
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RentaRel.Signotaur.Common.Logging;

public static class BannerBox
{
    private const int MinWidth = 60;
    private const int Indent = 3;           // spaces before content for breathing room

    public static BannerSegment Title (string text) => new(text, BannerStyle.Title);
    public static BannerSegment Body  (string text) => new(text, BannerStyle.Body);
    public static BannerSegment Muted (string text) => new(text, BannerStyle.Muted);



    public static void Write(params IReadOnlyList<BannerSegment>[] lines)
    {
        int VisibleLength(IReadOnlyList<BannerSegment> line) =>
            Indent + line.Sum(segment => segment.Text.Length);

        // Returning early also keeps lines.Max from throwing on an empty sequence.
        if (lines.Length == 0) return;

        var dark = ConsoleThemes.ThemeMode == ConsoleThemeMode.Dark;
        var colorsEnabled = !ConsoleThemes.ColorsDisabled;
        var frameColor    = dark ? ConsoleColor.Cyan    : ConsoleColor.DarkCyan;
        // No colour in either theme, so body text keeps the console's current colour.
        ConsoleColor? bodyColor = null;
        var mutedColor    = dark ? ConsoleColor.Gray    : ConsoleColor.DarkGray;

        // Inner width = widest line (including indent) + padding, at least MinWidth
        var innerWidth = Math.Max(MinWidth, lines.Max(VisibleLength) + Indent + 1);

        // ── Top border ──
        Write("+", frameColor, 1);
        // Two corners plus innerWidth-2 dashes give a border exactly innerWidth wide, the same
        // width as every body row.
        Write("-", frameColor, innerWidth - 2);
        Write("+", frameColor, 1);
        Console.WriteLine();

        // ── Body lines ──
        foreach (var line in lines)
        {
            Write("|", frameColor, 1);
            Write(new string(' ', Indent), bodyColor);
            foreach (var (text, style) in line)
            {
                var color = StyleColor(style);
                Write(text, color);
            }
            // The padding makes every row innerWidth wide. For example, a widest row of 70
            // characters has a visible length of 73, so innerWidth is max(60, 73+3+1)=77, and that
            // row gets 77-2-73=2 spaces before its closing bar.
            Write(new string(' ', innerWidth - 2 - VisibleLength(line)), bodyColor);
            Write("|", frameColor, 1);
            Console.WriteLine();
        }

        // ── Bottom border ──
        Write("+", frameColor, 1);
        Write("-", frameColor, innerWidth - 2);
        Write("+", frameColor, 1);
        Console.WriteLine();


        // Title text shares the frame colour. Body maps to null, so its text keeps the console's
        // current colour.
        ConsoleColor? StyleColor(BannerStyle style) => style == BannerStyle.Title ? frameColor
            : style == BannerStyle.Muted ? mutedColor
            : bodyColor;

        // This local helper shadows the public Write inside this method. It resets the colour
        // after each call, so no colour carries into later console output.
        void Write(string s, ConsoleColor? color, int times = 1)
        {
            if (colorsEnabled && color.HasValue) Console.ForegroundColor = color.Value;
            for (var i = 0; i < times; i++) Console.Write(s);
            if (colorsEnabled && color.HasValue) Console.ResetColor();
        }
    }

}

/// <summary>
/// Deconstructed into text and style when rows are printed.
/// </summary>
public readonly record struct BannerSegment(string Text, BannerStyle Style);
