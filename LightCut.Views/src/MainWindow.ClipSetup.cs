/*
 * Wires the left-panel editing controls to the selected clip, Sel. Each control's event writes
 * into the clip and calls ClipChanged, and refresh actions added to _clipUi copy the clip back
 * into the controls. Handlers check _loading so that filling controls from the model writes
 * nothing back. Text overlays and blurred areas are per-clip lists: _textIndex and _blurIndex
 * track the chosen entry, and edits go through TextEdit and BlurEdit. The crop and blur drawing
 * toggles switch each other off, so only one drag mode is active on the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using LightCut.Core;
using Timer = System.Timers.Timer;

namespace LightCut.Views;

public partial class MainWindow
{
	// ======================================================================
	// The whole left panel: clip, light, text, blur, sound, transition.
	// ======================================================================

	private void SetupClipControls()
	{
		// Enter in the in/out fields applies the typed values; taking the focus
		// away does too, so nothing is lost when switching clip.
		InBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; ApplyInOutBoxes(); } };
		OutBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; ApplyInOutBoxes(); } };
		InBox.LostFocus += (_, _) => ApplyInOutBoxes();
		OutBox.LostFocus += (_, _) => ApplyInOutBoxes();

		// Refresh action for the time fields, which are blanked when no clip is selected. The
		// length is the source span Out − In. When Speed differs from 1 by more than 1e-6, the
		// OutputDuration and the speed are appended, so a speed of 2 shows "… at 2×".
		_clipUi.Add(() =>
		{
			var c = Sel;
			InBox.Text = c is null ? "" : TimeText.Format(c.In);
			OutBox.Text = c is null ? "" : TimeText.Format(c.Out);
			LengthText.Text = c is null ? "" :
				TimeText.Format(c.Out - c.In) + (Math.Abs(c.Speed - 1.0) > 1e-6
				? $"  → {TimeText.Format(c.OutputDuration)} at {Inv.F(c.Speed, "0.##")}×" : "");
		});

		// ---------------------------------------------------------------
		// Crop: the rectangle to keep.
		// ---------------------------------------------------------------
		CropAspectBox.ItemsSource = new[]
		{
			"Free",
			"Same as the result",
			"16:9 (landscape)",
			"9:16 (portrait / phone)",
			"4:3",
			"1:1 (square)",
			"21:9 (cinema)",
		};
		// Index 0 is "Free", so a new window starts with no aspect constraint.
		CropAspectBox.SelectedIndex = 0;

		CropDrawToggle.IsCheckedChanged += (_, _) =>
		{
			if (CropDrawToggle.IsChecked == true)
			{
				// Only one drawing mode at a time.
				BlurDrawToggle.IsChecked = false;
				StatusText.Text = "Drag a rectangle on the preview: everything outside it is removed.";
			}
			// The preview is requested on both checking and unchecking, so it follows the mode
			// change either way.
			RequestPreview();
		};

		foreach (var box in new[] { CropX, CropY, CropW, CropH })
		{
			// Any one of the four boxes rebuilds the whole rectangle from all four, with an empty
			// box counting as 0. The _loading check stops the refresh below from writing values
			// back while it fills the boxes.
			box.ValueChanged += (_, _) =>
			{
				if (_loading || Sel is not { } c)
				{
					return;
				}
				var r = new Rect(
					(int)(CropX.Value ?? 0), (int)(CropY.Value ?? 0),
					(int)(CropW.Value ?? 0), (int)(CropH.Value ?? 0));
				// Zero or negative width/height cancels instead of keeping nothing.
				c.Crop = r.IsEmpty ? null : r.Normalized(c.DisplayWidth, c.DisplayHeight);
				ClipChanged(true);
			};
		}

		// A clip without a crop shows all zeros. The handler above reads that back as an empty
		// rectangle and stores null, so the round trip keeps "no crop".
		_clipUi.Add(() =>
		{
			var r = Sel?.Crop;
			CropX.Value = r?.X ?? 0;
			CropY.Value = r?.Y ?? 0;
			CropW.Value = r?.W ?? 0;
			CropH.Value = r?.H ?? 0;
		});

		// Clears the crop and leaves drawing mode, then reloads the controls so the boxes show
		// zeros before the change is reported.
		CropResetButton.Click += (_, _) =>
		{
			if (Sel is not { } c)
			{
				return;
			}
			c.Crop = null;
			CropDrawToggle.IsChecked = false;
			ReloadClipUi();
			ClipChanged(true);
		};

		// ---------------------------------------------------------------
		// Rotation and mirror.
		// ---------------------------------------------------------------
		ClipCombo(RotateBox,
			new[] { (0, "No rotation"), (90, "90° clockwise"), (180, "180°"), (270, "90° counter-clockwise") },
			c => c.Rotate, (c, v) => c.Rotate = v);

		ClipCheck(FlipHBox, c => c.FlipH, (c, v) => c.FlipH = v);
		ClipCheck(FlipVBox, c => c.FlipV, (c, v) => c.FlipV = v);

		// ---------------------------------------------------------------
		// Light and colour.
		// ---------------------------------------------------------------
		ClipSlider(BrightnessSlider, BrightnessValue, c => c.Color.Brightness, (c, v) => c.Color.Brightness = v,
			FormatSigned);
		ClipSlider(ContrastSlider, ContrastValue, c => c.Color.Contrast, (c, v) => c.Color.Contrast = v,
			FormatSigned);
		ClipSlider(SaturationSlider, SaturationValue, c => c.Color.Saturation, (c, v) => c.Color.Saturation = v,
			FormatSigned);
		ClipSlider(GammaSlider, GammaValue, c => c.Color.Gamma, (c, v) => c.Color.Gamma = v,
			FormatSigned);

		// Tints.
		ClipSlider(WarmthSlider, WarmthValue, c => c.Color.Warmth, (c, v) => c.Color.Warmth = v,
			FormatSigned);
		ClipSlider(TintSlider, TintValue, c => c.Color.Tint, (c, v) => c.Color.Tint = v,
			FormatSigned);

		// Sharpening and noise reduction.
		ClipSlider(SharpenSlider, SharpenValue, c => c.Color.Sharpen, (c, v) => c.Color.Sharpen = v,
			v => Inv.F(v, "0"));
		ClipSlider(DenoiseSlider, DenoiseValue, c => c.Color.Denoise, (c, v) => c.Color.Denoise = v,
			v => Inv.F(v, "0"));

		ColorResetButton.Click += (_, _) =>
		{
			if (Sel is not { } c)
			{
				return;
			}
			// Replaces the whole adjustment object with a fresh default ColorAdjust rather than
			// resetting fields one by one.
			c.Color = new ColorAdjust();
			ReloadClipUi();
			ClipChanged(true);
		};
		ColorToAllButton.Click += (_, _) =>
		{
			if (Sel is not { } c)
			{
				return;
			}
			// Each clip gets its own Clone, so later edits to one clip's colour don't leak into
			// the others. The selected clip is in the list too and is given a copy of its own
			// settings. The count in the message includes it.
			foreach (var other in _project.Clips)
			{
				other.Color = c.Color.Clone();
			}
			ClipChanged(true);
			StatusText.Text = $"Light and colour copied to all {_project.Clips.Count} clips.";
		};

		// ---------------------------------------------------------------
		// Enhancements: deinterlacing and stabilization.
		// ---------------------------------------------------------------
		ClipCheck(DeinterlaceBox, c => c.Deinterlace, (c, v) => c.Deinterlace = v);
		ClipCheck(StabilizeBox, c => c.Stabilize, (c, v) => c.Stabilize = v);

		// ---------------------------------------------------------------
		// Text: a list per clip.
		// ---------------------------------------------------------------
		TextListBox.SelectionChanged += (_, _) =>
		{
			if (_loading)
			{
				return;
			}
			// The _loading guard keeps the index from being overwritten while LoadTextsList
			// refills the list box.
			_textIndex = TextListBox.SelectedIndex;
			LoadTextToUi();
		};
		TextAddButton.Click += (_, _) => AddText();
		TextRemoveButton.Click += (_, _) =>
		{
			if (Sel is not { } c || SelText is null)
			{
				return;
			}
			c.Texts.RemoveAt(_textIndex);
			// Clamps the index after removal. Removing index 2 of 3 leaves count 2 and index 1.
			// Removing the only entry gives −1, meaning nothing selected.
			_textIndex = Math.Min(_textIndex, c.Texts.Count - 1);
			LoadTextsList();
			ClipChanged(true);
		};

		// The Text property, not the later TextChanged, so filling the box under _loading writes nothing back.
		TextContentBox.PropertyChanged += (_, e) =>
			{ if (e.Property == TextBox.TextProperty) TextEdit(t => t.Text = TextContentBox.Text ?? "", refreshList: true); };

		TextStartBox.LostFocus += (_, _) => ApplyTextTimes();
		TextEndBox.LostFocus += (_, _) => ApplyTextTimes();
		TextStartBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyTextTimes(); } };
		TextEndBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyTextTimes(); } };

		TextFromHereButton.Click += (_, _) =>
		{
			if (Sel is not { } c || SelText is not { } t)
			{
				return;
			}
			// From here on: the start becomes the current frame and the end
			// keeps the same length.
			var now = ClipTime(c, _pos);
			// An End of 0 or less counts as open-ended, so the length is 0 and End is left
			// untouched.
			var length = t.End > 0 ? t.End - t.Start : 0;
			// Rounded to hundredths. With Start 2, End 5 and the playhead at 7.123 s in the clip,
			// Start becomes 7.12 and End becomes round(10.123, 2) = 10.12.
			t.Start = Math.Round(now, 2);
			if (length > 0)
			{
				t.End = Math.Round(now + length, 2);
			}
			LoadTextToUi();
			ClipChanged(true);
		};

		// Position.
		TextPositionBox.ItemsSource = AnchorNames.Select(a => a.Name).ToList();
		TextPositionBox.SelectionChanged += (_, _) =>
		{
			// SelectedIndex is −1 when the combo is cleared, and the guard avoids indexing
			// AnchorNames with it.
			if (TextPositionBox.SelectedIndex >= 0)
			{
				TextEdit(t => t.Position = AnchorNames[TextPositionBox.SelectedIndex].Value, refreshList: false);
			}
		};

		// Size, in percent.
		TextSizeSlider.ValueChanged += (_, _) =>
		{
			// The label updates on every move, and the stored size is rounded to one decimal, so
			// 37.46 becomes 37.5 %.
			TextSizeValue.Text = Inv.F(TextSizeSlider.Value, "0.#") + " %";
			TextEdit(t => t.SizePercent = Math.Round(TextSizeSlider.Value, 1), refreshList: false);
		};

		// Colour: a preset list.
		TextColorBox.ItemsSource = TextColors.Select(c => c.Name).ToList();
		TextColorBox.SelectionChanged += (_, _) =>
		{
			if (TextColorBox.SelectedIndex >= 0)
			{
				// TextColors is indexed by the combo position, so its order must match the
				// ItemsSource built from it just above.
				TextEdit(t => t.Color = TextColors[TextColorBox.SelectedIndex].Hex, refreshList: false);
			}
		};

		TextFadeSlider.ValueChanged += (_, _) =>
		{
			TextFadeValue.Text = Inv.F(TextFadeSlider.Value, "0.0") + " s";
			TextEdit(t => t.Fade = Math.Round(TextFadeSlider.Value, 1), refreshList: false);
		};

		// The font file.
		TextFontBox.LostFocus += (_, _) =>
			TextEdit(t => t.FontFile = TextFontBox.Text?.Trim() ?? "", refreshList: false);
		// Returns null when the picker is cancelled. Otherwise the path is written to the box and
		// to the text entry directly, not left to the box's LostFocus handler.
		TextFontBrowseButton.Click += async (_, _) =>
		{
			var file = await PickFileAsync("Choose a font", new List<FilePickerFileType>
			{
				new("Fonts") { Patterns = new[] { "*.ttf", "*.otf", "*.ttc" } },
			});
			if (file is null)
			{
				return;
			}
			TextFontBox.Text = file;
			TextEdit(t => t.FontFile = file, refreshList: false);
		};

		// Background and outline.
		TextBackgroundBox.IsCheckedChanged += (_, _) =>
			TextEdit(t => t.Background = TextBackgroundBox.IsChecked == true, refreshList: false);
		TextOutlineBox.IsCheckedChanged += (_, _) =>
			TextEdit(t => t.Outline = TextOutlineBox.IsChecked == true, refreshList: false);

		// ---------------------------------------------------------------
		// Hide details: the blurred areas of the selected clip.
		// ---------------------------------------------------------------
		BlurListBox.SelectionChanged += (_, _) =>
		{
			if (_loading)
			{
				return;
			}
			// Changing the chosen area also redraws the preview overlay, because the highlighted
			// rectangle belongs to the selection.
			_blurIndex = BlurListBox.SelectedIndex;
			LoadBlurToUi();
			DrawOverlay();
		};
		BlurAddButton.Click += (_, _) => AddBlur();
		BlurRemoveButton.Click += (_, _) =>
		{
			if (Sel is not { } c || SelBlur is null)
			{
				return;
			}
			c.Blurs.RemoveAt(_blurIndex);
			// Same clamp as for texts: −1 once the list is empty.
			_blurIndex = Math.Min(_blurIndex, c.Blurs.Count - 1);
			if (c.Blurs.Count == 0)
			{
				// Nothing left to draw onto.
				BlurDrawToggle.IsChecked = false;
			}
			LoadBlursList();
			ClipChanged(true);
		};

		// Drawing mode, like the crop one: the next drag on the preview
		// stretches the selected area; starting one when the clip has none
		// creates one first.
		BlurDrawToggle.IsCheckedChanged += (_, _) =>
		{
			if (BlurDrawToggle.IsChecked == true)
			{
				CropDrawToggle.IsChecked = false;
				// SelBlur can be null even when the clip has areas but none is chosen. In both
				// cases a new area is added so the coming drag always has a target.
				if (SelBlur is null)
				{
					AddBlur();
				}
				StatusText.Text = "Drag a rectangle on the preview over the area that must be blurred.";
			}
			RequestPreview();
		};

		// Strength.
		BlurStrengthSlider.ValueChanged += (_, _) =>
		{
			BlurStrengthValue.Text = Inv.F(BlurStrengthSlider.Value, "0");
			// Strength is stored as a whole number, while the slider itself may sit between steps.
			BlurEdit(c => c.Strength = Math.Round(BlurStrengthSlider.Value));
		};

		BlurPixelateBox.IsCheckedChanged += (_, _) =>
			BlurEdit(c => c.Pixelate = BlurPixelateBox.IsChecked == true);

		// The time range.
		BlurStartBox.LostFocus += (_, _) => ApplyBlurTimes();
		BlurEndBox.LostFocus += (_, _) => ApplyBlurTimes();
		BlurStartBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyBlurTimes(); } };
		BlurEndBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyBlurTimes(); } };

		// ---------------------------------------------------------------
		// Playback speed, sound, transitions.
		// ---------------------------------------------------------------
		ClipCombo(SpeedBox,
			new[] { (0.25, "0.25× (very slow)"), (0.5, "0.5× (slow motion)"), (0.75, "0.75×"),
			(1.0, "1× (normal)"), (1.25, "1.25×"), (1.5, "1.5×"), (2.0, "2× (fast)"),
			(3.0, "3×"), (4.0, "4× (time-lapse)") },
			c => c.Speed, (c, v) => c.Speed = v);

		// The volume is stored in whole decibels. The label shows "+3 dB" for 3, "0 dB" for 0 and
		// "-6 dB" for −6, with the sign coming from the number itself.
		ClipSlider(VolumeSlider, VolumeValue, c => c.VolumeDb, (c, v) => c.VolumeDb = Math.Round(v),
			v => (v > 0 ? "+" : "") + Inv.F(v, "0") + " dB");
		// Fades are stored to a tenth of a second, matching the "0.0 s" label.
		ClipSlider(FadeInSlider, FadeInValue, c => c.FadeIn, (c, v) => c.FadeIn = Math.Round(v, 1),
			v => Inv.F(v, "0.0") + " s");
		ClipSlider(FadeOutSlider, FadeOutValue, c => c.FadeOut, (c, v) => c.FadeOut = Math.Round(v, 1),
			v => Inv.F(v, "0.0") + " s");
		ClipCheck(MuteBox, c => c.Mute, (c, v) => c.Mute = v);

		// One combo entry per TransitionKind value, paired with its display name, so a new enum
		// member appears without changing this list.
		ClipCombo(TransitionBox,
			Enum.GetValues<TransitionKind>().Select(k => (k, ClipFilters.TransitionName(k))).ToArray(),
			c => c.TransitionToNext.Kind, (c, v) => c.TransitionToNext.Kind = v);
		// The transition belongs to the clip it leaves: TransitionToNext describes the boundary to
		// the following clip.
		ClipSlider(TransitionDurationSlider, TransitionDurationValue, c => c.TransitionToNext.Duration,
			(c, v) => c.TransitionToNext.Duration = Math.Round(v, 1), v => Inv.F(v, "0.0") + " s");
		TransitionToAllButton.Click += (_, _) =>
		{
			if (Sel is not { } c)
			{
				return;
			}
			// Every boundary of the project, the same kind and duration.
			foreach (var other in _project.Clips.Take(_project.Clips.Count - 1))
			{
				// Take(Count − 1) skips the last clip, which has no following clip. With a single
				// clip nothing is copied. Each clip receives its own Clone, and the selected clip
				// is overwritten with a copy of itself unless it is the last.
				other.TransitionToNext = c.TransitionToNext.Clone();
			}
			ClipChanged(true);
			// The message names the kind taken from the selected clip, whichever boundaries were
			// actually touched.
			StatusText.Text = $"{ClipFilters.TransitionName(c.TransitionToNext.Kind)} is used between all clips.";
		};
	}
}
