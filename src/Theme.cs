/*
 * Holds the shared look: the DPI scale factor with its S helper, the fonts, the color palette, the
 * mapping from Level to color, styling helpers for grids and buttons, and the embedded logo. Every
 * panel measures through S, so Scale must be set before any control is built or sized.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TalteRio
{
    // Cores e fontes da tela, as mesmas do relatório HTML.
    internal static class Theme
    {
        /// <summary>Fator de escala da tela (DPI / 96), definido pela MainForm antes de tudo.</summary>
        public static float Scale = 1f;
        /// <summary>
        /// Math.Round rounds halves to even: at Scale 1.5, S(34) gives 51 and S(3) gives 4.5, which
        /// rounds to 4.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * Scale); }

        public static readonly Font Base = new Font("Segoe UI", 9.5f);
        public static readonly Font Bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        public static readonly Font Small = new Font("Segoe UI", 8.25f);
        public static readonly Font Mono = new Font(FontFamily.GenericMonospace, 9f);
        public static readonly Font Title = new Font("Segoe UI", 14f, FontStyle.Bold);

        public static readonly Color Navy900 = Color.FromArgb(0x05, 0x20, 0x2e);
        public static readonly Color Navy800 = Color.FromArgb(0x0a, 0x2d, 0x40);
        public static readonly Color Navy700 = Color.FromArgb(0x13, 0x6a, 0x85);
        public static readonly Color Blue500 = Color.FromArgb(0x0a, 0x7c, 0xad);
        public static readonly Color Cyan400 = Color.FromArgb(0x00, 0xae, 0xef);
        public static readonly Color CyanSoft = Color.FromArgb(0xe0, 0xf5, 0xfd);
        public static readonly Color Ink = Color.FromArgb(0x0f, 0x1a, 0x2e);
        public static readonly Color Muted = Color.FromArgb(0x5a, 0x68, 0x80);
        public static readonly Color Line = Color.FromArgb(0xe3, 0xe8, 0xf0);
        public static readonly Color BgAlt = Color.FromArgb(0xf4, 0xf7, 0xfb);
        public static readonly Color Up = Color.FromArgb(0x16, 0xa3, 0x4a);
        public static readonly Color Warn = Color.FromArgb(0xc2, 0x41, 0x0c);
        public static readonly Color Down = Color.FromArgb(0xdc, 0x26, 0x26);

        /// <summary>
        /// Bad, Warn and Info have their own colors; every other level gets Up.
        /// </summary>
        public static Color Of(Level l)
        {
            switch (l)
            {
                case Level.Bad: return Down;
                case Level.Warn: return Warn;
                case Level.Info: return Blue500;
                default: return Up;
            }
        }

        public static void StyleGrid(DataGridView g)
        {
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Line;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Header visual styles are turned off so the custom header colors below take effect.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = S(30);
            g.ColumnHeadersDefaultCellStyle.BackColor = Navy800;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Navy800;
            g.ColumnHeadersDefaultCellStyle.Font = Bold;
            g.DefaultCellStyle.Font = Base;
            g.DefaultCellStyle.ForeColor = Ink;
            g.DefaultCellStyle.SelectionBackColor = CyanSoft;
            g.DefaultCellStyle.SelectionForeColor = Ink;
            // Rows and headers both use 30 px before scaling.
            g.RowTemplate.Height = S(30);
        }

        public static void StyleButton(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            // A primary button is filled blue with white text; a secondary one is white with a
            // light border.
            b.Font = primary ? Bold : Base;
            b.BackColor = primary ? Blue500 : Color.White;
            b.ForeColor = primary ? Color.White : Navy800;
            b.FlatAppearance.BorderColor = primary ? Blue500 : Line;
            b.FlatAppearance.MouseOverBackColor = primary ? Navy700 : BgAlt;
            b.AutoSize = true;
            b.Height = S(32);
            b.Padding = new Padding(S(10), 0, S(10), 0);
            b.Margin = new Padding(0, S(2), S(8), S(2));
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The logo bytes are cached after the first read, so the resource is read only once.
        /// </summary>
        static byte[] logo;
        /// <summary>PNG da logo da empresa, embutido no executável.</summary>
        public static byte[] LogoBytes
        {
            get
            {
                if (logo == null)
                    using (Stream s = typeof(Theme).Assembly.GetManifestResourceStream("logo.png"))
                    using (MemoryStream m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        logo = m.ToArray();
                    }
                return logo;
            }
        }
    }
}
