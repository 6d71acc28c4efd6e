/*
 * Holds four owner-drawn controls: the header strip, the navigation button, the verdict strip and
 * the stat card. Each keeps its text and colors in fields, and its OnPaint draws everything,
 * scaled through Theme.S. The setters call Invalidate so a change shows up on the next paint;
 * HeaderPanel's public fields do not, so the caller must invalidate it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalteRio
{
    // Faixa do topo: nome do programa à esquerda e situação do teste à direita.
    internal sealed class HeaderPanel : Panel
    {
        /// <summary>
        /// Changing these fields does not repaint by itself; an empty text hides the status pill.
        /// </summary>
        public string StatusText = "";
        public Color StatusColor = Theme.Cyan400;

        public HeaderPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Dock = DockStyle.Top;
            Height = Theme.S(56);
            BackColor = Theme.Navy900;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // An angle of 0 runs the gradient left to right.
            using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, Theme.Navy900, Theme.Navy700, 0f))
                g.FillRectangle(b, ClientRectangle);
            using (SolidBrush line = new SolidBrush(Theme.Cyan400))
                g.FillRectangle(line, 0, Height - Theme.S(3), Width, Theme.S(3));
            TextRenderer.DrawText(g, "NT LinkTest", Theme.Title, new Point(Theme.S(16), Theme.S(8)), Color.White);
            TextRenderer.DrawText(g, "Diagnóstico da conexão com a internet", Theme.Small, new Point(Theme.S(18), Theme.S(33)), Color.FromArgb(170, 220, 240));
            if (StatusText.Length == 0) return;
            Size size = TextRenderer.MeasureText(StatusText, Theme.Bold);
            // The pill's right edge sits 16 px from the right. At scale 1 and height 56 it is 28
            // px tall with its top at (56 - 30) / 2 = 13.
            Rectangle pill = new Rectangle(Width - size.Width - Theme.S(44), (Height - Theme.S(30)) / 2, size.Width + Theme.S(28), Theme.S(28));
            using (SolidBrush b = new SolidBrush(StatusColor))
                g.FillRectangle(b, pill);
            TextRenderer.DrawText(g, StatusText, Theme.Bold, pill, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    // Botão de uma página na barra de navegação; a página mostrada fica sublinhada.
    internal sealed class NavButton : Control
    {
        bool selected;

        public NavButton(string title)
        {
            Text = title;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            BackColor = Color.White;
            Margin = Padding.Empty;
            // The width comes from the title measured once here, so a later change to Text does
            // not resize the button.
            Size = new Size(TextRenderer.MeasureText(title, Theme.Bold).Width + Theme.S(28), Theme.S(40));
        }

        public bool Selected
        {
            get { return selected; }
            // Invalidate redraws the bold text and the underline at once.
            set { selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            TextRenderer.DrawText(g, Text, selected ? Theme.Bold : Theme.Base, ClientRectangle, selected ? Theme.Navy800 : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (selected)
                using (SolidBrush b = new SolidBrush(Theme.Cyan400))
                    g.FillRectangle(b, Theme.S(8), Height - Theme.S(3), Width - Theme.S(16), Theme.S(3));
        }
    }

    // Faixa do veredito no topo da página Diagnóstico, com barra de progresso opcional.
    internal sealed class VerdictPanel : Panel
    {
        /// <summary>
        /// This is the text shown before any test has run.
        /// </summary>
        string title = "Nenhum teste realizado", text = "Clique em Iniciar teste para diagnosticar a conexão.";
        Color color = Theme.Navy700;
        /// <summary>
        /// -1 hides the progress bar; Set replaces all four values together.
        /// </summary>
        double ratio = -1;

        public VerdictPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Dock = DockStyle.Top;
            Height = Theme.S(84);
            Margin = new Padding(0, 0, 0, Theme.S(12));
        }

        /// <summary>ratio de 0 a 1 desenha a barra de progresso; -1, nenhuma.</summary>
        public void Set(string title, string text, Color color, double ratio)
        {
            this.title = title;
            this.text = text;
            this.color = color;
            this.ratio = ratio;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's color lets the 12 px strip under the box match the page,
            // as the bottom margin does.
            g.Clear(Parent != null ? Parent.BackColor : Theme.BgAlt);
            Rectangle box = new Rectangle(0, 0, Width, Height - Theme.S(12));
            using (SolidBrush b = new SolidBrush(color))
                g.FillRectangle(b, box);
            TextRenderer.DrawText(g, title, Theme.Title, new Point(Theme.S(18), Theme.S(10)), Color.White);
            TextRenderer.DrawText(g, text, Theme.Base, new Rectangle(Theme.S(20), Theme.S(40), Width - Theme.S(40), Theme.S(24)), Color.White,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            if (ratio < 0) return;
            int w = Width - Theme.S(40);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(70, Color.White)))
                g.FillRectangle(track, Theme.S(20), box.Bottom - Theme.S(10), w, Theme.S(4));
            using (SolidBrush bar = new SolidBrush(Color.White))
                g.FillRectangle(bar, Theme.S(20), box.Bottom - Theme.S(10), (int)(w * Math.Min(1, ratio)), Theme.S(4));
        }
    }

    // Cartão com um título, um valor grande e uma linha de detalhe, com a cor de destaque à esquerda.
    internal sealed class StatCard : Panel
    {
        /// <summary>
        /// A single font shared by every card.
        /// </summary>
        static readonly Font ValueFont = new Font("Segoe UI", 16f, FontStyle.Bold);
        /// <summary>
        /// The value shows "-" until Set is called.
        /// </summary>
        string caption, value = "-", sub = "";
        Color accent = Theme.Line;

        public StatCard(string caption)
        {
            this.caption = caption;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            Height = Theme.S(86);
        }

        public string Caption
        {
            get { return caption; }
            set { caption = value; Invalidate(); }
        }

        public void Set(string value, string sub, Color accent)
        {
            this.value = value;
            this.sub = sub;
            this.accent = accent;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (Pen border = new Pen(Theme.Line))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (SolidBrush b = new SolidBrush(accent))
                g.FillRectangle(b, 0, 0, Theme.S(4), Height);
            TextFormatFlags one = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            // x = 14 leaves the 4 px accent stripe clear; each text is cut with an ellipsis to fit
            // w.
            int x = Theme.S(14), w = Width - Theme.S(20);
            TextRenderer.DrawText(g, caption.ToUpper(Fmt.Br), Theme.Small, new Rectangle(x, Theme.S(8), w, Theme.S(18)), Theme.Muted, one);
            TextRenderer.DrawText(g, value, ValueFont, new Rectangle(x, Theme.S(26), w, Theme.S(32)), Theme.Navy800, one);
            TextRenderer.DrawText(g, sub, Theme.Small, new Rectangle(x, Theme.S(60), w, Theme.S(18)), Theme.Muted, one);
        }
    }
}
