/*
 * Supplies the forms with shared fonts, colours, tray icons and control factories, all sized for
 * the screen's DPI. Sizes are written in 96-DPI units and turned into device pixels through Scale,
 * which is detected from the screen on first use and is never below 1. Fonts are built at that
 * scale and cached by family, size and style, and setting Scale empties the cache so later fonts
 * use the new factor. The factories return auto-sizing controls with fixed margins and paddings,
 * so forms built from them grow and shrink to their content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BrideTra.UI
{
    /// <summary>
    /// Shared fonts, colours, DPI scaling and control factories for the forms.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Zero means not detected yet; the Scale getter fills it on first read.
        /// </summary>
        private static float _scale = 0;
        /// <summary>
        /// Keyed by family, 96-DPI size and style; the fonts are built at the Scale in force when
        /// first asked for.
        /// </summary>
        private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);
        /// <summary>
        /// The display's DPI factor. Every size is authored at 96 DPI and passed
        /// through Px(), so the window has the same size at 150 % scaling.
        /// </summary>
        public static float Scale
        {
            get
            {
                if (_scale <= 0)
                {
                    _scale = DetectScale();
                }
                return _scale;
            }
            set
            {
                _scale = value;
                // Clearing the cache makes later fonts use the new factor; controls already
                // holding fonts keep the old ones.
                Fonts.Clear();
            }
        }

        private static float DetectScale()
        {
            try
            {
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Example: 144 DPI gives 1.5, while 72 DPI would give 0.75 and is raised to 1,
                    // so layouts never shrink below their authored size.
                    return Math.Max(1f, g.DpiX / 96f);
                }
            }
            catch (Exception)
            {
                // If the screen cannot be read, sizes stay at their 96-DPI values.
                return 1f;
            }
        }

        public static Font Base
        {
            get { return F("Segoe UI", 13f, FontStyle.Regular); }
        }

        public static Font Bold
        {
            get { return F("Segoe UI Semibold", 13f, FontStyle.Regular); }
        }

        public static Font Title
        {
            get { return F("Segoe UI Semibold", 17f, FontStyle.Regular); }
        }

        public static Font Mono
        {
            get { return F("Consolas", 12f, FontStyle.Regular); }
        }

        private static Font F(string family, float px96, FontStyle style)
        {
            // For example "Segoe UI|13|Regular".
            var key = family + "|" + px96 + "|" + style;
            Font font;
            if (!Fonts.TryGetValue(key, out font))
            {
                // The size is given in pixels, already scaled: 13 at a scale of 1.5 is a 19.5 px
                // font.
                font = new Font(family, px96 * Scale, style, GraphicsUnit.Pixel);
                Fonts[key] = font;
            }
            return font;
        }

        /// <summary>96-DPI units to device pixels.</summary>
        public static int Px(int value)
        {
            // Math.Round rounds halves to even: 10 at 1.25 is 12.5 and becomes 12, while 13 at
            // 1.25 is 16.25 and becomes 16.
            return (int)Math.Round(value * Scale);
        }

        public static Size Px(int width, int height)
        {
            return new Size(Px(width), Px(height));
        }

        public static Padding Px(int left, int top, int right, int bottom)
        {
            return new Padding(Px(left), Px(top), Px(right), Px(bottom));
        }

        public static readonly Color Ink = Color.FromArgb(30, 34, 40);
        public static readonly Color Muted = Color.FromArgb(96, 104, 115);
        public static readonly Color Back = Color.FromArgb(248, 249, 251);
        public static readonly Color Warn = Color.FromArgb(176, 92, 0);

        public static Color ColorOf(Light light)
        {
            switch (light)
            {
                case Light.Green: return Color.FromArgb(34, 160, 84);
                case Light.Yellow: return Color.FromArgb(230, 170, 20);
                case Light.Red: return Color.FromArgb(214, 52, 52);
                // Used for Gray and for any other value.
                default: return Color.FromArgb(150, 156, 165);
            }
        }

        public static string TextOf(Light light)
        {
            switch (light)
            {
                case Light.Green: return "Hazır";
                case Light.Yellow: return "Çalışıyor";
                case Light.Red: return "Dikkat";
                // Shown for Gray and any other value; the tray tooltip starts with this text.
                default: return "Başlıyor";
            }
        }

        public static Icon DotIcon(Light light, int size)
        {
            using (var bmp = new Bitmap(size, size))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // At size 32: pad is 2, the disc is 27×27 px, and the white ring is about 2.7
                    // px wide.
                    int pad = Math.Max(1, size / 16);
                    using (var brush = new SolidBrush(ColorOf(light)))
                    {
                        g.FillEllipse(brush, pad, pad, size - 2 * pad - 1, size - 2 * pad - 1);
                    }
                    using (var pen = new Pen(Color.White, Math.Max(1f, size / 12f)))
                    {
                        g.DrawEllipse(pen, pad, pad, size - 2 * pad - 1, size - 2 * pad - 1);
                    }
                }
                // GetHicon gives an unmanaged handle that an Icon made by FromHandle does not
                // free, so the clone is returned and the handle is released with DestroyIcon.
                IntPtr h = bmp.GetHicon();
                using (Icon raw = Icon.FromHandle(h))
                {
                    Icon own = (Icon)raw.Clone();
                    DestroyIcon(h);
                    return own;
                }
            }
        }

        /// <summary>
        /// Window that grows and shrinks to its content.
        /// </summary>
        public static void AutoSizeForm(Form form)
        {
            // Sizes already pass through Px, so automatic form scaling is turned off to keep them
            // from being scaled a second time.
            form.AutoScaleMode = AutoScaleMode.None;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.Font = Base;
            form.BackColor = Back;
        }

        /// <summary>
        /// A single-column panel of rows that sizes to its own content.
        /// </summary>
        public static TableLayoutPanel Column(int minWidth, Padding padding)
        {
            return new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = padding,
                Margin = Padding.Empty,
                MinimumSize = new Size(Px(minWidth), 0),
                Location = Point.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.AutoSize) }
            };
        }

        public static Label Label(string text, Font font = null, Color? color = null, int width = 0)
        {
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                Font = font ?? Base,
                ForeColor = color ?? Ink,
                Margin = Px(0, 4, 8, 4)
            };
            if (width > 0)
            {
                // A height of 0 keeps the height free, so a longer text wraps onto more lines at
                // this width.
                label.MaximumSize = new Size(Px(width), 0);
            }
            return label;
        }

        public static Button Button(string text, EventHandler click, bool primary = false)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = primary ? Bold : Base,
                Padding = Px(10, 4, 10, 4),
                Margin = Px(0, 6, 8, 0),
                FlatStyle = FlatStyle.System
            };
            if (click != null)
            {
                b.Click += click;
            }
            return b;
        }

        public static TextBox Text(string value = "", bool password = false, int width = 260)
        {
            return new TextBox
            {
                Text = value ?? string.Empty,
                UseSystemPasswordChar = password,
                Width = Px(width),
                Font = Base,
                Margin = Px(0, 2, 8, 4)
            };
        }

        public static TableLayoutPanel Grid()
        {
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Px(0, 4, 0, 4),
                Margin = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.AutoSize)
                }
            };
            return grid;
        }

        /// <summary>
        /// The grid has two columns and fills them in order, so each call adds one row: a muted
        /// bold caption, then the value.
        /// </summary>
        public static void Row(TableLayoutPanel grid, string label, Control value)
        {
            grid.Controls.Add(Ui.Label(label, Bold, Muted));
            grid.Controls.Add(value);
        }

        public static FlowLayoutPanel Buttons(params Control[] buttons)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = Px(0, 4, 0, 4),
                Margin = Padding.Empty
            };
            row.Controls.AddRange(buttons);
            return row;
        }

        /// <summary>
        /// A null owner gives a message box with no owner window, which is how OpenTech calls it
        /// while the main window is hidden.
        /// </summary>
        public static void Error(IWin32Window owner, string message)
        {
            MessageBox.Show(owner, message, "BrideTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Info(IWin32Window owner, string message)
        {
            MessageBox.Show(owner, message, "BrideTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
