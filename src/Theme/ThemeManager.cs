/*
 * Applies a light or dark colour palette to WinForms controls. ThemeManager keeps the current mode
 * in static state, loaded through ThemeSettingsStore at startup or changed through SetMode.
 * ApplyTo first colours the form, then walks its control tree, picking colours per control type.
 * Menu and tool strips get a second pass afterwards. Forms that are already open change only when
 * ApplyTo is called on them again, typically from a ThemeChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AutoSync.Theme
{
    /// <summary>Read-only palette for painting.</summary>
    public sealed record ThemePalette(
        Color Back,
        Color Fore,
        Color Surface,
        Color SurfaceAlt,
        Color Border,
        Color Accent,
        Color InputBack,
        Color InputFore)
    {
        /// <summary>
        /// Mixes system colours for the base text and background with fixed RGB values for
        /// surfaces, borders and the accent.
        /// </summary>
        public static ThemePalette Light { get; } = new(
            SystemColors.Control,
            SystemColors.ControlText,
            Color.White,
            Color.FromArgb(245, 245, 245),
            Color.FromArgb(210, 210, 210),
            Color.FromArgb(0, 120, 215),
            Color.White,
            SystemColors.ControlText);

        /// <summary>
        /// All fixed RGB values, sharing the same accent blue as Light.
        /// </summary>
        public static ThemePalette Dark { get; } = new(
            Color.FromArgb(30, 30, 30),
            Color.FromArgb(220, 220, 220),
            Color.FromArgb(45, 45, 45),
            Color.FromArgb(60, 60, 60),
            Color.FromArgb(80, 80, 80),
            Color.FromArgb(0, 120, 215),
            Color.FromArgb(45, 45, 45),
            Color.FromArgb(220, 220, 220));
    }

    public static class ThemeManager
    {
        public static ThemeMode CurrentMode { get; private set; }

        /// <summary>
        /// Picks the palette on every read, so callers that cache the result can go stale after a
        /// mode change.
        /// </summary>
        public static ThemePalette Palette => CurrentMode == ThemeMode.Dark ? ThemePalette.Dark : ThemePalette.Light;

        public static event EventHandler? ThemeChanged;

        /// <summary>
        /// Passes persist: false, so loading neither rewrites theme.json nor raises ThemeChanged.
        /// If the stored mode already equals CurrentMode, nothing changes.
        /// </summary>
        public static void InitializeFromDisk()
        {
            SetMode(ThemeSettingsStore.Load(), persist: false);
        }

        public static void SetMode(ThemeMode mode, bool persist)
        {
            // Because of this early return, setting the same mode again with persist true neither
            // saves the file nor raises the event.
            if (CurrentMode == mode) return;
            CurrentMode = mode;
            // Only persisted changes are saved and raise ThemeChanged, with a null sender. A silent
            // switch still changes Palette, so open forms keep old colours until ApplyTo runs again.
            if (persist)
            {
                ThemeSettingsStore.Save(mode);
                ThemeChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>Apply current palette to the form and all descendants.</summary>
        public static void ApplyTo(Control form)
        {
            // A null form is ignored rather than throwing.
            if (form is null) return;
            var p = Palette;
            form.BackColor = p.Back;
            form.ForeColor = p.Fore;
            // The form is coloured before its descendants, so a control without its own colours
            // inherits them from here.
            ApplyToControlTree(form);
            // The strips were already given Back colours by ApplyControl's default branch. These
            // passes run afterwards and overwrite those colours with SurfaceAlt.
            foreach (var ms in FindControls<MenuStrip>(form)) ApplyMenuStrip(ms);
            // MenuStrip derives from ToolStrip, so menu strips are found again here and restyled
            // with the same values.
            foreach (var ts in FindControls<ToolStrip>(form)) ApplyToolStrip(ts);
        }

        /// <summary>
        /// Depth-first recursion over every descendant, reading Palette once per level.
        /// </summary>
        private static void ApplyToControlTree(Control root)
        {
            var p = Palette;
            foreach (Control c in root.Controls)
            {
                ApplyControl(c, p);
                if (c.HasChildren) ApplyToControlTree(c);
            }
        }

        private static void ApplyControl(Control c, ThemePalette p)
        {
            // The "KeepColor" tag skips only this control. ApplyToControlTree still recurses into
            // its children.
            if (c.Tag?.ToString() == "KeepColor") return;

            switch (c)
            {
                case Panel or GroupBox or SplitContainer:
                    c.BackColor = p.Back;
                    c.ForeColor = p.Fore;
                    break;

                // This case must stay above the Label case, because LinkLabel derives from Label
                // and would otherwise never get link colours.
                case LinkLabel ll:
                    ll.BackColor = Color.Transparent;
                    ll.ForeColor = p.Fore;
                    ll.LinkColor = p.Accent;
                    ll.VisitedLinkColor = p.Accent;
                    break;

                case Label lab:
                    lab.BackColor = Color.Transparent;
                    lab.ForeColor = p.Fore;
                    break;

                case TextBox tb:
                    // Forces a flat single border so the input back colour fills the box evenly.
                    tb.BorderStyle = BorderStyle.FixedSingle;
                    tb.BackColor = p.InputBack;
                    tb.ForeColor = p.InputFore;
                    break;

                case RichTextBox rtb:
                    rtb.BackColor = p.InputBack;
                    rtb.ForeColor = p.InputFore;
                    break;

                case Button btn:
                    // Standard style keeps the system-drawn button while still applying the back
                    // colour.
                    btn.FlatStyle = FlatStyle.Standard;
                    btn.BackColor = p.SurfaceAlt;
                    btn.ForeColor = p.Fore;
                    break;

                case CheckBox chk:
                    chk.BackColor = Color.Transparent;
                    chk.ForeColor = p.Fore;
                    break;

                case ComboBox cb:
                    cb.BackColor = p.InputBack;
                    cb.ForeColor = p.InputFore;
                    break;

                case DataGridView gv:
                    ApplyGrid(gv, p);
                    break;

                case UserControl uc:
                    uc.BackColor = p.Back;
                    uc.ForeColor = p.Fore;
                    break;

                default:
                    c.BackColor = p.Back;
                    c.ForeColor = p.Fore;
                    break;
            }
        }

        private static void ApplyGrid(DataGridView gv, ThemePalette p)
        {
            gv.BackgroundColor = p.Back;
            gv.GridColor = p.Border;
            // Header cell colours take effect only once visual styles are turned off for headers.
            gv.EnableHeadersVisualStyles = false;
            gv.ColumnHeadersDefaultCellStyle.BackColor = p.SurfaceAlt;
            gv.ColumnHeadersDefaultCellStyle.ForeColor = p.Fore;
            gv.DefaultCellStyle.BackColor = p.Surface;
            gv.DefaultCellStyle.ForeColor = p.Fore;
            gv.DefaultCellStyle.SelectionBackColor = p.Accent;
            // Selected text stays white in both modes, to contrast with the shared blue accent.
            gv.DefaultCellStyle.SelectionForeColor = Color.White;
            gv.AlternatingRowsDefaultCellStyle.BackColor = p.SurfaceAlt;
            gv.AlternatingRowsDefaultCellStyle.ForeColor = p.Fore;
        }

        private static void ApplyMenuStrip(MenuStrip ms)
        {
            var p = Palette;
            // System rendering lets BackColor and ForeColor apply in place of the default
            // professional renderer's gradients.
            ms.RenderMode = ToolStripRenderMode.System;
            ms.BackColor = p.SurfaceAlt;
            ms.ForeColor = p.Fore;
        }

        private static void ApplyToolStrip(ToolStrip ts)
        {
            var p = Palette;
            ts.RenderMode = ToolStripRenderMode.System;
            ts.BackColor = p.SurfaceAlt;
            ts.ForeColor = p.Fore;
        }

        /// <summary>
        /// Lazy, recursive pre-order search that also yields matches nested inside other matches.
        /// </summary>
        private static IEnumerable<T> FindControls<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                if (c.HasChildren)
                    foreach (var child in FindControls<T>(c))
                        yield return child;
            }
        }
    }
}
