/*
 * Binds the clip panel's controls to the selected clip (Sel) through fill actions collected in
 * _clipUi, and keeps the text-overlay and blur-region lists in step with it. Each helper registers
 * a fill that copies the clip's value into its control and a change handler that writes the
 * control's value back and calls ClipChanged. The shared _loading flag is raised while fills run,
 * so that programmatic updates are not written back as edits. The text and blur editors follow the
 * same pattern, with _textIndex and _blurIndex choosing the edited item.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using LightCut.Core;
using System.Text.Json;

namespace LightCut.Views;

public partial class MainWindow
{
    /// <summary>
    /// With no clip selected the fill shows 0 and a blank label. A user change is stored rounded to
    /// two decimals, so 1.234 becomes 1.23.
    /// </summary>
    void ClipSlider(Slider s, TextBlock value, Func<Clip,double> get, Action<Clip,double> set, Func<double,string> fmt)
    {
        _clipUi.Add(() => { s.Value = Sel is { } c ? get(c) : 0; value.Text = Sel is null ? "" : fmt(s.Value); });
        s.ValueChanged += (_, _) =>
        {
            // The label follows the slider even while _loading is set, so fills also refresh it.
            value.Text = fmt(s.Value);
            if (!_loading && Sel is { } c) { set(c, Math.Round(s.Value, 2)); ClipChanged(); }
        };
        // Double-tap resets to a neutral value.
        s.DoubleTapped += (_, _) => { if (Sel is not null) s.Value = s.Minimum <= 0 && s.Maximum >= 0 ? 0 : s.Minimum; };
    }

    void ClipCheck(CheckBox box, Func<Clip,bool> get, Action<Clip,bool> set)
    {
        // The box is unchecked when no clip is selected.
        _clipUi.Add(() => box.IsChecked = Sel is not null && get(Sel!));
        box.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate (null) IsChecked is stored as false.
            if (!_loading && Sel is { } c) { set(c, box.IsChecked == true); ClipChanged(); }
        };
    }

    /// <summary>
    /// Items pair stored values with labels, and only the labels are shown. Values are matched with
    /// the default equality comparer. A stored value that matches no item selects the first item
    /// (FindIndex gives -1, and Math.Max makes it 0). No selected clip clears the selection to -1.
    /// </summary>
    void ClipCombo<T>(ComboBox box, (T Value, string Label)[] items, Func<Clip,T> get, Action<Clip,T> set)
    {
        box.ItemsSource = items.Select(i => i.Label).ToList();
        _clipUi.Add(() =>
        {
            var c = Sel;
            if (c is null) { box.SelectedIndex = -1; return; }
            var current = get(c);
            var i = Array.FindIndex(items, it => EqualityComparer<T>.Default.Equals(it.Value, current));
            box.SelectedIndex = Math.Max(0, i);
        });
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection gives SelectedIndex -1, so the range check keeps the items
            // lookup in bounds.
            if (!_loading && Sel is { } c && box.SelectedIndex >= 0 && box.SelectedIndex < items.Length)
            {
                set(c, items[box.SelectedIndex].Value);
                ClipChanged();
            }
        };
    }

    void ReloadClipUi()
    {
        // The previous flag is restored rather than cleared, so a call made while something else
        // is loading leaves that caller's _loading set. The finally block restores it even if a
        // fill throws.
        var was = _loading;
        _loading = true;
        try
        {
            foreach (var fill in _clipUi) fill();
            LoadTextsList();
            LoadBlursList();
        }
        finally { _loading = was; }

        var c = Sel;
        ClipPanel.IsEnabled = c is not null;
        ClipTitle.Text = c is null
            ? "(no clip selected)"
            : $"{_sel + 1}. {c.FileName}";
        ClipInfo.Text = c is null
            ? "Add videos, then select a clip in the timeline below."
            : $"{c.DisplayWidth}×{c.DisplayHeight} · {Inv.F(c.SourceFps,"0.##")} fps · {StreamInfo.CodecName(c.SourceVideoCodec)}"
              + (c.SourceHasAudio ? $" · {StreamInfo.CodecName(c.SourceAudioCodec)} {StreamInfo.ChannelText(c.SourceAudioChannels)}" : " · no sound")
              + $" · {Format.Duration(TimeSpan.FromSeconds(c.SourceDuration))} · {Format.Size(c.SourceSize)}";
    }

    void ApplyInOutBoxes()
    {
        // Parsed times are clamped to 0..SourceDuration. Text that does not parse gives null and
        // leaves that end unchanged.
        if (_loading || Sel is not { } c) return;
        // Typed times are clamped to the source first, so the checks below see the stored values.
        var i = TimeText.Parse(InBox.Text) is { } ti ? Math.Clamp(ti, 0, c.SourceDuration) : (double?)null;
        var o = TimeText.Parse(OutBox.Text) is { } to ? Math.Clamp(to, 0, c.SourceDuration) : (double?)null;
        var changed = false;
        // Differences under 0.004 s are treated as no change, which absorbs rounding in the
        // displayed time.
        if (i is { } vi && Math.Abs(vi - c.In) > 0.004)
        {
            // In is checked against the new Out when one was typed, and otherwise against the
            // current Out. Because In is stored first, the Out check below compares with the
            // updated In. For example, with Out at 8 and 9 typed into In, 9 is not below 8 minus
            // MinLength, so only the message is shown.
            if (vi < (o ?? c.Out) - Timeline.MinLength) { c.In = Math.Clamp(vi, 0, c.SourceDuration); changed = true; }
            else StatusText.Text = "The start must be before the end.";
        }
        if (o is { } vo && Math.Abs(vo - c.Out) > 0.004)
        {
            if (vo > c.In + Timeline.MinLength) { c.Out = Math.Clamp(vo, 0, c.SourceDuration); changed = true; }
            else StatusText.Text = "The end must be after the start.";
        }
        // The panel is reloaded even when nothing changed, so rejected entries are replaced by the
        // stored values.
        ReloadClipUi();
        if (changed) ClipChanged();
    }

    // ----- texts (overlays) -------------------------------------------------------------
    void LoadTextsList()
    {
        var c = Sel;
        var was = _loading;
        _loading = true;
        // Labels show the number, the first line and the time span. An End of 0 means the overlay
        // runs to the end and is shown as "end".
        var items = c?.Texts
            .Select((t, i) => $"{i + 1}. {FirstLine(t.Text)}  ({TimeText.Seconds(t.Start)}–{(t.End > 0 ? TimeText.Seconds(t.End) : "end")} s)")
            .ToList() ?? [];
        TextListBox.ItemsSource = items;
        // The saved index is clamped into the list, or set to -1 when there are no overlays.
        if (c is null || c.Texts.Count == 0) _textIndex = -1;
        else _textIndex = Math.Clamp(_textIndex, 0, c.Texts.Count - 1);
        TextListBox.SelectedIndex = _textIndex;
        // _loading is restored before LoadTextToUi, which raises and restores it on its own.
        _loading = was;
        LoadTextToUi();
    }

    static string FirstLine(string s)
    {
        // A null string becomes empty. Only the first line is kept, trimmed. A 30-character line
        // is longer than 28, so it becomes its first 27 characters plus "…".
        var line = (s ?? "").Split('\n')[0].Trim();
        return line.Length > 28 ? line[..27] + "…" : line.Length > 0 ? line : "(empty)";
    }

    void LoadTextToUi()
    {
        var t = SelText;
        var was = _loading;
        _loading = true;
        // With no overlay the fields fall back to defaults: size 6 %, fade 0.3 s, background and
        // outline on. A position or colour that is not in the lists selects the first entry.
        TextPanel.IsEnabled = t is not null;
        TextRemoveButton.IsEnabled = t is not null;
        TextContentBox.Text = t?.Text ?? "";
        TextStartBox.Text = t is null ? "" : TimeText.Seconds(t.Start);
        // An End of 0 (run to the end) is shown as an empty box.
        TextEndBox.Text = t is null ? "" : t.End > 0 ? TimeText.Seconds(t.End) : "";
        TextPositionBox.SelectedIndex = t is null ? -1 : Math.Max(0, Array.FindIndex(AnchorNames, a => a.Value == t.Position));
        TextSizeSlider.Value = t?.SizePercent ?? 6;
        TextSizeValue.Text = Inv.F(TextSizeSlider.Value, "0.#") + " %";
        var color = t is null ? -1 : Array.FindIndex(TextColors, c => string.Equals(c.Hex, t.Color, StringComparison.OrdinalIgnoreCase));
        TextColorBox.SelectedIndex = t is null ? -1 : Math.Max(0, color);
        TextFadeSlider.Value = t?.Fade ?? 0.3;
        TextFadeValue.Text = Inv.F(TextFadeSlider.Value, "0.0") + " s";
        TextFontBox.Text = t?.FontFile ?? "";
        TextBackgroundBox.IsChecked = t?.Background ?? true;
        TextOutlineBox.IsChecked = t?.Outline ?? true;
        _loading = was;
    }

    void TextEdit(Action<TextOverlay> change, bool refreshList = false)
    {
        if (_loading || SelText is not { } t) return;
        change(t);
        // When refreshList is set, only the list labels are rebuilt, keeping _textIndex selected.
        // The edit fields are not reloaded.
        if (refreshList)
        {
            var was = _loading; _loading = true;
            TextListBox.ItemsSource = Sel!.Texts.Select((x, i) =>
                $"{i + 1}. {FirstLine(x.Text)}  ({TimeText.Seconds(x.Start)}–{(x.End > 0 ? TimeText.Seconds(x.End) : "end")} s)").ToList();
            TextListBox.SelectedIndex = _textIndex;
            _loading = was;
        }
        ClipChanged();
    }

    void ApplyTextTimes()
    {
        if (_loading || SelText is not { } t) return;
        // An empty or unparsable start becomes 0. A blank end becomes 0 (run to the end), while an
        // unparsable end keeps the current End.
        var start = TimeText.Parse(TextStartBox.Text) ?? 0;
        var end = string.IsNullOrWhiteSpace(TextEndBox.Text) ? 0 : TimeText.Parse(TextEndBox.Text) ?? t.End;
        // An end at or before the start is rejected and the fields are reset from the overlay. For
        // example, start 4 with end 3 is refused, but start 4 with a blank end is accepted.
        if (end > 0 && end <= start)
        {
            StatusText.Text = "The text must end after it starts.";
            LoadTextToUi();
            return;
        }
        // Changes under 0.001 s are ignored, so the project is not marked dirty and the preview is
        // not requested.
        if (Math.Abs(start - t.Start) < 0.001 && Math.Abs(end - t.End) < 0.001) return;
        t.Start = start;
        t.End = end;
        LoadTextsList();
        ClipChanged();
    }

    void AddText()
    {
        if (Sel is not { } c) return;
        // The playhead is mapped into clip time and clamped to at most half a second before the
        // output end. The overlay then lasts up to 5 s. For example, with a 12 s output and the
        // playhead at 11.8 s, the overlay runs from 11.5 to 12.
        var start = Math.Round(Math.Clamp(ClipTime(c, _pos), 0, Math.Max(0, c.OutputDuration - 0.5)), 2);
        c.Texts.Add(new TextOverlay
        {
            Text = c.Texts.Count == 0 ? "My title" : "Text",
            Start = start,
            End = Math.Round(Math.Min(c.OutputDuration, start + 5), 2),
        });
        _textIndex = c.Texts.Count - 1;
        LoadTextsList();
        ClipChanged();
        // Select the whole placeholder text so typing replaces it right away.
        TextContentBox.Focus();
        TextContentBox.SelectAll();
    }

    // ----- blur regions -----------------------------------------------------------------
    void LoadBlursList()
    {
        var c = Sel;
        var was = _loading;
        _loading = true;
        // Labels show the number, the mode and the area, but not the times, so ApplyBlurTimes does
        // not rebuild this list.
        BlurListBox.ItemsSource = c?.Blurs.Select((b, i) => $"{i + 1}. {(b.Pixelate ? "Pixelate" : "Blur")} {b.Area}").ToList() ?? [];
        if (c is null || c.Blurs.Count == 0) _blurIndex = -1;
        else _blurIndex = Math.Clamp(_blurIndex, 0, c.Blurs.Count - 1);
        BlurListBox.SelectedIndex = _blurIndex;
        _loading = was;
        LoadBlurToUi();
    }

    void LoadBlurToUi()
    {
        // With no region, strength falls back to 60 and pixelate to off.
        var b = SelBlur;
        var was = _loading;
        _loading = true;
        BlurPanel.IsEnabled = b is not null;
        BlurRemoveButton.IsEnabled = b is not null;
        BlurStrengthSlider.Value = b?.Strength ?? 60;
        BlurStrengthValue.Text = Inv.F(BlurStrengthSlider.Value, "0");
        BlurPixelateBox.IsChecked = b?.Pixelate ?? false;
        BlurStartBox.Text = b is null ? "" : TimeText.Seconds(b.Start);
        BlurEndBox.Text = b is null ? "" : b.End > 0 ? TimeText.Seconds(b.End) : "";
        // Drawing mode is switched off when no region is left to draw on.
        if (b is null && BlurDrawToggle.IsChecked == true) BlurDrawToggle.IsChecked = false;
        _loading = was;
    }

    void BlurEdit(Action<BlurRegion> change)
    {
        if (_loading || SelBlur is not { } b) return;
        change(b);
        ClipChanged();
    }

    void ApplyBlurTimes()
    {
        if (_loading || SelBlur is not { } b) return;
        var start = TimeText.Parse(BlurStartBox.Text) ?? 0;
        // Times follow the same rules as for text overlays: an empty start becomes 0, a blank end
        // becomes 0, and an unparsable end keeps the old value.
        var end = string.IsNullOrWhiteSpace(BlurEndBox.Text) ? 0 : TimeText.Parse(BlurEndBox.Text) ?? b.End;
        if (end > 0 && end <= start)
        {
            StatusText.Text = "The blur must end after it starts.";
            LoadBlurToUi();
            return;
        }
        if (Math.Abs(start - b.Start) < 0.001 && Math.Abs(end - b.End) < 0.001) return;
        b.Start = start;
        b.End = end;
        ClipChanged();
    }

    void AddBlur()
    {
        if (Sel is not { } c) return;
        // The new region is centred and is one fifth of the display size, with a minimum of 16 on
        // each side. For 1920×1080 that gives a 384×216 area at (768, 432).
        var w = Math.Max(16, c.DisplayWidth / 5);
        var h = Math.Max(16, c.DisplayHeight / 5);
        c.Blurs.Add(new BlurRegion { Area = new Rect((c.DisplayWidth - w) / 2, (c.DisplayHeight - h) / 2, w, h) });
        _blurIndex = c.Blurs.Count - 1;
        LoadBlursList();
        ClipChanged();
        // Drawing mode is switched on for the new region.
        if (BlurDrawToggle.IsChecked != true) BlurDrawToggle.IsChecked = true;
    }
}
