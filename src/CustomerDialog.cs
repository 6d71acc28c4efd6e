/*
 * Shows a modal form that edits a caller-supplied CustomerInfo in place. The constructor prefills
 * each control from that object and stacks labels and input rows in a vertical flow panel.
 * Pressing "Gerar relatório" or Enter runs Accept, which writes back the trimmed values and sets
 * DialogResult to OK, closing the form. Cancel or Escape closes the form without touching the
 * object.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalteRio
{
    // Dados opcionais do cliente para o relatório.
    internal sealed class CustomerDialog : Form
    {
        /// <summary>
        /// The caller's object is changed only by Accept, never on cancel.
        /// </summary>
        private readonly CustomerInfo info;
        private readonly TextBox txtName, txtContact, txtAddress, txtProvider, txtCircuit, txtProtocol, txtProblem;
        private readonly NumericUpDown numDown, numUp;

        public CustomerDialog(CustomerInfo c)
        {
            info = c;
            Text = "Gerar relatório";
            Font = Theme.Base;
            BackColor = Color.White;
            ForeColor = Theme.Ink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Automatic scaling is turned off because every size already passes through Theme.S.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Theme.S(560), Theme.S(640));

            Label header = new Label
            {
                Dock = DockStyle.Top, Height = Theme.S(48), Text = "Dados para o relatório",
                Font = Theme.Title, ForeColor = Color.White, BackColor = Theme.Navy800, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(Theme.S(16), 0, 0, 0)
            };

            FlowLayoutPanel body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(Theme.S(20), Theme.S(6), Theme.S(20), 0)
            };

            // A full-width control equals two half-width controls plus the 13 px gap that Row
            // inserts: 246 + 13 + 246 = 505.
            int full = Theme.S(505);
            int half = Theme.S(246);
            txtName = Box(c.Name, full);
            txtContact = Box(c.Contact, half);
            txtProtocol = Box(c.Protocol, half);
            txtAddress = Box(c.Address, full);
            txtProvider = Box(c.Provider, half);
            txtCircuit = Box(c.Circuit, half);
            // The plan value is clamped to 0–100000 first, because setting NumericUpDown.Value
            // outside Minimum..Maximum throws.
            numDown = new NumericUpDown { Maximum = 100000, DecimalPlaces = 0, Width = half, BorderStyle = BorderStyle.FixedSingle,
                Value = (decimal)Math.Max(0, Math.Min(100000, c.PlanDown)) };
            numUp = new NumericUpDown { Maximum = 100000, DecimalPlaces = 0, Width = half, BorderStyle = BorderStyle.FixedSingle,
                Value = (decimal)Math.Max(0, Math.Min(100000, c.PlanUp)) };
            txtProblem = new TextBox { Text = c.Problem, Width = full, Height = Theme.S(96), Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle };

            body.Controls.Add(Field("Nome do cliente / empresa"));
            body.Controls.Add(txtName);
            body.Controls.Add(Pair("Contato (telefone / e-mail)", "Protocolo de atendimento"));
            body.Controls.Add(Row(txtContact, txtProtocol));
            body.Controls.Add(Field("Endereço da instalação"));
            body.Controls.Add(txtAddress);
            body.Controls.Add(Pair("Operadora / provedor", "Circuito, designação ou nº do contrato"));
            body.Controls.Add(Row(txtProvider, txtCircuit));
            body.Controls.Add(Pair("Plano contratado: download (Mbps)", "Upload (Mbps)"));
            body.Controls.Add(Row(numDown, numUp));
            body.Controls.Add(Field("Descreva o problema (quando começou, horários, o que para de funcionar)"));
            body.Controls.Add(txtProblem);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                Padding = new Padding(Theme.S(14), Theme.S(8), Theme.S(14), Theme.S(12))
            };
            Button ok = new Button { Text = "Gerar relatório" };
            Theme.StyleButton(ok, true);
            // The OK button has no DialogResult of its own. Accept sets the form's DialogResult,
            // which is what closes it. Cancel closes the form directly through its own
            // DialogResult.
            ok.Click += delegate { Accept(); };
            Button cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            Theme.StyleButton(cancel, false);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            Label hint = new Label
            {
                Dock = DockStyle.Bottom, Height = Theme.S(36), ForeColor = Theme.Muted, Font = Theme.Small,
                Padding = new Padding(Theme.S(20), 0, Theme.S(20), 0),
                Text = "Todos os campos são opcionais. Os dados ficam salvos só neste computador para o próximo relatório."
            };

            // Docking is laid out from the last control added to the first. The header takes the
            // top, the buttons take the very bottom, and the hint sits above the buttons. The Fill
            // body, added first, gets the remaining space.
            Controls.Add(body);
            Controls.Add(hint);
            Controls.Add(buttons);
            Controls.Add(header);
            // Enter triggers the OK button and Escape triggers the Cancel button.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static TextBox Box(string text, int width)
        {
            return new TextBox { Text = text, Width = width, BorderStyle = BorderStyle.FixedSingle };
        }

        private static Label Field(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, ForeColor = Theme.Muted,
                Margin = new Padding(0, Theme.S(10), 0, Theme.S(3))
            };
        }

        /// <summary>
        /// Builds a two-label row. The left label has a fixed width of 246 so the right label lines
        /// up with the second column of inputs.
        /// </summary>
        private static Control Pair(string a, string b)
        {
            Label left = Field(a);
            Label right = Field(b);
            left.AutoSize = false;
            left.Width = Theme.S(246);
            left.Height = Theme.S(18);
            right.Margin = new Padding(Theme.S(13), Theme.S(10), 0, Theme.S(3));
            return Row(left, right);
        }

        /// <summary>
        /// Puts controls side by side. The first control has no left margin and each later one gets
        /// a 13 px gap. Each control keeps its top margin, while its right and bottom margins are
        /// cleared.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] c)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            for (int i = 0; i < c.Length; i++)
                c[i].Margin = new Padding(i == 0 ? 0 : Theme.S(13), c[i].Margin.Top, 0, 0);
            row.Controls.AddRange(c);
            return row;
        }

        /// <summary>
        /// Trims all text fields. The plan values are converted from decimal to double.
        /// </summary>
        private void Accept()
        {
            info.Name = txtName.Text.Trim();
            info.Contact = txtContact.Text.Trim();
            info.Address = txtAddress.Text.Trim();
            info.Provider = txtProvider.Text.Trim();
            info.Circuit = txtCircuit.Text.Trim();
            info.Protocol = txtProtocol.Text.Trim();
            info.Problem = txtProblem.Text.Trim();
            info.PlanDown = (double)numDown.Value;
            info.PlanUp = (double)numUp.Value;
            DialogResult = DialogResult.OK;
        }
    }
}
