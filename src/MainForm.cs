/*
 * Runs a network diagnosis from a window with a header, an action bar, a row of navigation buttons
 * that switch a tab control with hidden tab headers, and a status bar. Starting a test copies the
 * option controls into a DiagnosisOptions, creates a Diagnosis and runs its Run method on a
 * background thread. The form hooks no events on that object: a 500 ms UI timer polls it, fills
 * the local, DNS, sites and Wi-Fi views when their data first appears, rewrites the ping and route
 * grids on every tick, re-evaluates findings at most every two seconds, and handles completion
 * once per run through finishedHandled. With --auto the run starts when the form is shown, and at
 * the end AutoFinish writes the reports and a screenshot of each tab to the --out folder, then
 * closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;

namespace TalteRio
{
    /// <summary>
    /// Owns the current Diagnosis and the thread running it. Every control is created in the
    /// constructor and updated only on the UI thread, from button handlers or timer ticks.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Caption text for the window. Message boxes pass the form's Text as their caption, so
        /// they show the same title.
        /// </summary>
        static readonly string AppTitle = "NT LinkTest " + Application.ProductVersion + " - Acme Labs";

        // --- header ---
        readonly List<NavButton> navButtons = new List<NavButton>();
        /// <summary>
        /// RefreshUi sets its StatusText and StatusColor and then calls Invalidate so the new
        /// values are painted.
        /// </summary>
        HeaderPanel header;
        Button btnStart, btnStop, btnReport, btnCopy;
        ComboBox cmbDuration;
        /// <summary>
        /// Parallel to DurationSecs and indexed by cmbDuration.SelectedIndex, so both arrays must
        /// keep the same length and order.
        /// </summary>
        static readonly string[] DurationNames = { "1 minuto (rápido)", "5 minutos (recomendado)", "15 minutos", "30 minutos", "1 hora", "Contínuo (até parar)" };
        /// <summary>
        /// Seconds for each duration entry, e.g. index 1 gives 300. The final 0 marks a continuous
        /// run: RefreshUi shows no progress fraction when DurationSec is 0 and tells the user to
        /// press Stop.
        /// </summary>
        static readonly int[] DurationSecs = { 60, 300, 900, 1800, 3600, 0 };

        // --- pages ---
        TabControl tabs;
        VerdictPanel verdict;
        StatCard cardLoss, cardLatency, cardJitter, cardDrops, cardDown, cardUp, cardLink, cardIpv6, cardWifiNet, cardWifiBand, cardWifiSignal, cardWifiNeighbors, cardWifiSuggest;
        ChannelChart channelChart;
        DataGridView gridWifi;
        CheckBox chkIpv6, chkWifi;
        TextBox txtSpeedUrl;
        DataGridView gridFindings;
        DataGridView gridPing;
        LatencyChart chart;
        ComboBox cmbMtr;
        DataGridView gridMtr;
        Label lblMtr;
        DataGridView gridDns, gridSites, gridLocal;
        TextBox txtLocalRaw;
        TextBox txtTargets;
        CheckBox chkGateway, chkMtr, chkDns, chkSites, chkSpeed, chkPublic;
        NumericUpDown numInterval, numSize;
        Label lblStatus, lblClock;
        System.Windows.Forms.Timer uiTimer;

        /// <summary>
        /// The run being shown, replaced on every start. The worker thread writes into it while the
        /// UI thread reads it; ping figures are read through PingSnapshot.
        /// </summary>
        Diagnosis diag;
        Thread worker;
        /// <summary>
        /// Time of the last Analyzer.Evaluate call. MinValue makes the first tick after a start
        /// evaluate at once, because more than two seconds have passed since then.
        /// </summary>
        DateTime lastEval = DateTime.MinValue;
        /// <summary>
        /// Latest analyzer output. It is replaced as a whole list, never edited in place, and
        /// RefreshCards reads it to colour the IPv6 card.
        /// </summary>
        List<Finding> findings = new List<Finding>();
        /// <summary>
        /// Starts true so the completion block cannot run before any test exists. StartDiagnosis
        /// clears it, and RefreshUi sets it again when it first sees the run done.
        /// </summary>
        bool finishedHandled = true;
        /// <summary>
        /// The survey object last drawn. It is compared by reference, so a new survey from the run
        /// is drawn once and the same object is not drawn again on later ticks.
        /// </summary>
        WifiSurvey wifiShown;
        /// <summary>
        /// The field is readonly, but the object's members are changed: LoadCustomer fills them,
        /// FillLocal may set Provider, CustomerDialog edits them, and SaveCustomer writes them
        /// back.
        /// </summary>
        readonly CustomerInfo customer = new CustomerInfo();
        /// <summary>
        /// Key/value settings from Config.Load. Option and customer values are written back under
        /// the same keys they are read from.
        /// </summary>
        Dictionary<string, string> config;
        /// <summary>
        /// -1 means an interactive session. Any value of 0 or more comes from --auto and is passed
        /// as the duration override, so 0 gives a continuous run. A non-numeric value also ends up
        /// as 0, because int.TryParse sets its out argument to 0 when it fails.
        /// </summary>
        int autoSeconds = -1;
        /// <summary>
        /// Output folder for unattended runs. When it is null or empty, AutoFinish returns straight
        /// away without saving and without closing the form.
        /// </summary>
        string autoOut;

        /// <summary>
        /// Chains to the parameterless constructor first, so chkSpeed and the rest of the UI exist
        /// before the arguments change them.
        /// </summary>
        public MainForm(string[] args)
            : this()
        {
            // Options that take a value advance i inside the loop body to consume that value.
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing --auto with no value after it is ignored, which leaves autoSeconds at
                // -1 and the session interactive.
                if (args[i] == "--auto" && i + 1 < args.Length) { int.TryParse(args[++i], out autoSeconds); }
                else if (args[i] == "--out" && i + 1 < args.Length) { autoOut = args[++i]; }
                else if (args[i] == "--no-speed") { chkSpeed.Checked = false; }
            }
            // The start is deferred to Shown so that it runs after the form is visible and laid
            // out, using autoSeconds as the duration.
            if (autoSeconds >= 0) { Shown += delegate { StartDiagnosis(autoSeconds); }; }
        }

        /// <summary>
        /// The order of steps matters. DPI scaling is set first because every size below goes
        /// through Theme.S. Config is loaded before BuildUi because the option controls read their
        /// initial values from it.
        /// </summary>
        public MainForm()
        {
            // Scale is the ratio to 96 DPI; for example, 144 DPI gives 1.5.
            using (Graphics g = CreateGraphics()) { Theme.Scale = g.DpiX / 96f; }
            // Scaling is done by hand through Theme.S, so Windows Forms autoscaling is turned off.
            AutoScaleMode = AutoScaleMode.None;
            Text = AppTitle;
            Font = Theme.Base;
            BackColor = Theme.BgAlt;
            ForeColor = Theme.Ink;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(Theme.S(1280), Theme.S(820));
            MinimumSize = new Size(Theme.S(980), Theme.S(620));
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            config = Config.Load();
            // Overrides the static server lists only when the config has the key. Pairs returns
            // the current values when the key is missing.
            DnsProbe.PublicServers = Pairs(Config.Get(config, "dns_publicos", null), DnsProbe.PublicServers);
            Ipv6Probe.Targets = Pairs(Config.Get(config, "alvos_ipv6", null), Ipv6Probe.Targets);
            LoadCustomer();
            BuildUi();

            // A Windows Forms timer ticks on the UI thread, so RefreshUi can touch controls
            // directly. It runs for the life of the form, and RefreshUi returns at once while
            // there is no diagnosis.
            uiTimer = new System.Windows.Forms.Timer();
            uiTimer.Interval = 500;
            uiTimer.Tick += delegate { RefreshUi(); };
            uiTimer.Start();

            // FormClosing is used to stop a running test, or to refuse the close, before the form
            // goes away.
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Creates every control and docks it. Layout is suspended until all controls have been
        /// added, so it is computed once.
        /// </summary>
        void BuildUi()
        {
            SuspendLayout();

            // header
            header = new HeaderPanel();

            // actions bar
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Top;
            actions.AutoSize = true;
            actions.BackColor = Color.White;
            actions.Padding = new Padding(Theme.S(12), Theme.S(10), Theme.S(12), Theme.S(8));
            actions.WrapContents = true;

            btnStart = Btn("▶  Iniciar teste", true, delegate { StartDiagnosis(-1); });
            btnStop = Btn("■  Parar", false, delegate { StopDiagnosis(); });
            btnStop.Enabled = false;

            cmbDuration = new ComboBox();
            cmbDuration.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDuration.Items.AddRange(DurationNames);
            int d;
            // Restores the saved duration index and checks its range; a missing, non-numeric or
            // out-of-range value falls back to index 1. For example, a stored "9" is outside 0..5
            // and gives 1.
            cmbDuration.SelectedIndex = int.TryParse(Config.Get(config, "duracao", "1"), out d) && d >= 0 && d < DurationNames.Length ? d : 1;
            cmbDuration.Width = Theme.S(200);
            cmbDuration.Margin = new Padding(Theme.S(4), Theme.S(7), Theme.S(16), 0);

            btnReport = Btn("Gerar relatório", false, delegate { GenerateReport(); });
            btnCopy = Btn("Copiar resumo", false, delegate { CopySummary(); });
            Button openFolder = Btn("Pasta de relatórios", false, delegate { OpenReportsFolder(); });
            // Report and copy need a finished run, so they are enabled only in RefreshUi's
            // completion block.
            btnReport.Enabled = btnCopy.Enabled = false;

            actions.Controls.Add(btnStart);
            actions.Controls.Add(btnStop);
            actions.Controls.Add(Lbl("Duração"));
            actions.Controls.Add(cmbDuration);
            actions.Controls.Add(btnReport);
            actions.Controls.Add(btnCopy);
            actions.Controls.Add(openFolder);

            // nav bar
            FlowLayoutPanel nav = new FlowLayoutPanel();
            nav.Dock = DockStyle.Top;
            nav.AutoSize = true;
            nav.BackColor = Color.White;
            nav.Padding = new Padding(Theme.S(8), 0, 0, 0);
            nav.WrapContents = false;
            Panel navBorder = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Line };
            Panel actionsBorder = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Line };

            // pages
            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Appearance = TabAppearance.FlatButtons;
            tabs.ItemSize = new Size(0, 1);
            tabs.SizeMode = TabSizeMode.Fixed;

            // The order of the AddPage calls fixes the page indexes. StartDiagnosis assumes the
            // options page is last, and AutoFinish names its screenshots by these indexes.
            AddPage(nav, "Diagnóstico", BuildDiagnosisPage());
            AddPage(nav, "Ping", BuildPingPage());
            AddPage(nav, "Rota (MTR)", BuildMtrPage());
            AddPage(nav, "Wi-Fi", BuildWifiPage());
            AddPage(nav, "DNS e sites", BuildDnsPage());
            AddPage(nav, "Rede local", BuildLocalPage());
            AddPage(nav, "Opções", BuildOptionsPage());
            // Goes through SelectTab rather than setting the index directly, so the first nav
            // button is shown as selected too.
            SelectTab(0);

            // status bar
            Panel status = new Panel();
            status.Dock = DockStyle.Bottom;
            status.Height = Theme.S(28);
            status.BackColor = Theme.Navy900;
            status.Padding = new Padding(Theme.S(12), 0, Theme.S(12), 0);
            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.ForeColor = Color.White;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.AutoEllipsis = true;
            lblStatus.Text = "Pronto. Escolha a duração e clique em Iniciar teste.";
            lblClock = new Label();
            lblClock.Dock = DockStyle.Right;
            lblClock.AutoSize = false;
            lblClock.Width = Theme.S(260);
            lblClock.ForeColor = Color.FromArgb(170, 220, 240);
            lblClock.TextAlign = ContentAlignment.MiddleRight;
            // Placeholder text. RefreshUi replaces it with the start time and elapsed clock during
            // a run, and with the start and finish times at the end.
            lblClock.Text = "acme-isp.example";
            status.Controls.Add(lblStatus);
            status.Controls.Add(lblClock);

            Panel pages = new Panel();
            pages.Dock = DockStyle.Fill;
            pages.BackColor = Theme.BgAlt;
            pages.Controls.Add(tabs);
            pages.Controls.Add(navBorder);
            pages.Controls.Add(nav);

            // Windows Forms docks controls in reverse order of addition, so the last one added
            // takes the outermost edge. Here the header gets the top, the actions bar sits below
            // it, then its border line, the status bar takes the bottom, and the pages fill the
            // rest.
            Controls.Add(pages);
            Controls.Add(status);
            Controls.Add(actionsBorder);
            Controls.Add(actions);
            Controls.Add(header);

            // Layout was suspended at the top of the method. It is resumed without an immediate
            // pass, and PerformLayout then runs a single pass over the finished tree.
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Builds the summary page: the verdict banner, a wrapping row of stat cards, and the
        /// findings grid below them.
        /// </summary>
        Control BuildDiagnosisPage()
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.BackColor = Theme.BgAlt;

            verdict = new VerdictPanel();

            FlowLayoutPanel cards = new FlowLayoutPanel();
            cards.Dock = DockStyle.Top;
            cards.AutoSize = true;
            cards.WrapContents = true;
            cards.BackColor = Theme.BgAlt;
            cardLoss = new StatCard("Perda de pacotes"); cardLoss.Width = Theme.S(150);
            cardLatency = new StatCard("Latência média"); cardLatency.Width = Theme.S(150);
            cardJitter = new StatCard("Jitter"); cardJitter.Width = Theme.S(135);
            cardDrops = new StatCard("Quedas"); cardDrops.Width = Theme.S(120);
            cardDown = new StatCard("Download"); cardDown.Width = Theme.S(140);
            cardUp = new StatCard("Upload"); cardUp.Width = Theme.S(140);
            cardLink = new StatCard("Conexão"); cardLink.Width = Theme.S(175);
            cardIpv6 = new StatCard("IPv6"); cardIpv6.Width = Theme.S(125);
            // Each card gets right and bottom margins so the cards keep gaps between them when the
            // row wraps.
            foreach (StatCard c in new[] { cardLoss, cardLatency, cardJitter, cardDrops, cardDown, cardUp, cardLink, cardIpv6 })
            {
                c.Margin = new Padding(0, 0, Theme.S(10), Theme.S(12));
            }
            cards.Controls.AddRange(new Control[] { cardLoss, cardLatency, cardJitter, cardDrops, cardDown, cardUp, cardLink, cardIpv6 });

            gridFindings = MakeGrid();
            gridFindings.Columns.Add(new DataGridViewTextBoxColumn { Name = "nivel", HeaderText = "Status", Width = Theme.S(110), SortMode = DataGridViewColumnSortMode.NotSortable });
            gridFindings.Columns.Add(new DataGridViewTextBoxColumn { Name = "area", HeaderText = "Área", Width = Theme.S(120), SortMode = DataGridViewColumnSortMode.NotSortable });
            // Only the conclusion column fills the remaining width and wraps its text.
            DataGridViewTextBoxColumn txt = new DataGridViewTextBoxColumn { Name = "texto", HeaderText = "Conclusão", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable };
            txt.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            gridFindings.Columns.Add(txt);
            // Overrides the None that MakeGrid sets, so wrapped conclusions get rows tall enough
            // to show every line.
            gridFindings.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            gridFindings.DefaultCellStyle.Padding = new Padding(Theme.S(6), Theme.S(5), Theme.S(6), Theme.S(5));
            gridFindings.Columns["nivel"].DefaultCellStyle.Font = Theme.Bold;
            gridFindings.Columns["area"].DefaultCellStyle.Font = Theme.Bold;
            gridFindings.Columns["area"].DefaultCellStyle.ForeColor = Theme.Navy700;
            Control bordered = Bordered(gridFindings);

            // Because of reverse-order docking, the controls added later are docked first, and the
            // bordered findings grid gets the space they leave.
            p.Controls.Add(bordered);
            p.Controls.Add(cards);
            p.Controls.Add(verdict);
            // The cards must exist before this call, which puts the placeholder values in them.
            ResetCards();
            return p;
        }

        /// <summary>
        /// The ping grid's column positions 0 to 10 are the indexes RefreshPing writes by number,
        /// so new columns must keep that order. Column 0 is an unlabeled colour swatch that matches
        /// the target's line in the chart.
        /// </summary>
        Control BuildPingPage()
        {
            gridPing = MakeGrid();
            AddCol(gridPing, "cor", "", 14, false);
            AddCol(gridPing, "destino", "Destino", 220, false).DefaultCellStyle.Font = Theme.Bold;
            AddCol(gridPing, "ip", "IP", 130, false).DefaultCellStyle.ForeColor = Theme.Muted;
            AddCol(gridPing, "env", "Enviados", 80, true);
            AddCol(gridPing, "rec", "Recebidos", 85, true);
            AddCol(gridPing, "perda", "Perda", 75, true);
            AddCol(gridPing, "min", "Mín", 65, true);
            AddCol(gridPing, "med", "Média", 70, true);
            AddCol(gridPing, "max", "Máx", 65, true);
            AddCol(gridPing, "ult", "Última", 70, true);
            AddCol(gridPing, "jit", "Jitter", 70, true);
            gridPing.Columns["destino"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridPing.Height = Theme.S(190);
            gridPing.Dock = DockStyle.Top;

            // Drawn from chart.Targets, the same list RefreshPing walks, so row i and the chart's
            // series i refer to the same target.
            chart = new LatencyChart();
            chart.Dock = DockStyle.Fill;

            Panel split = new Panel();
            split.Dock = DockStyle.Fill;
            split.BackColor = Theme.BgAlt;
            Control chartBox = Bordered(chart);
            Panel gap = new Panel { Dock = DockStyle.Top, Height = Theme.S(12), BackColor = Theme.BgAlt };
            Control gridBox = Bordered(gridPing);
            // The bordered box, not the grid inside it, is docked to the top with a fixed scaled
            // height; Bordered sets the grid itself to Fill.
            gridBox.Dock = DockStyle.Top;
            gridBox.Height = Theme.S(192);
            // The chart box is added first so it is docked last and fills whatever the gap and the
            // grid leave.
            split.Controls.Add(chartBox);
            split.Controls.Add(gap);
            split.Controls.Add(gridBox);
            return split;
        }

        /// <summary>
        /// Builds the route page: a target selector, a hop grid and an explanatory label docked
        /// under the grid.
        /// </summary>
        Control BuildMtrPage()
        {
            cmbMtr = new ComboBox();
            cmbMtr.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMtr.Width = Theme.S(320);
            cmbMtr.Margin = new Padding(Theme.S(4), Theme.S(7), Theme.S(12), 0);
            // Redraws the hop grid as soon as the selection changes, instead of waiting for the
            // next timer tick. SyncTargets setting SelectedIndex triggers this too.
            cmbMtr.SelectedIndexChanged += delegate { RefreshMtr(); };

            // Columns 0 to 10 line up with the SetCell indexes in RefreshMtr.
            gridMtr = MakeGrid();
            AddCol(gridMtr, "n", "#", 45, true);
            AddCol(gridMtr, "ip", "IP", 140, false).DefaultCellStyle.Font = Theme.Bold;
            AddCol(gridMtr, "nome", "Nome (DNS reverso)", 260, false).DefaultCellStyle.ForeColor = Theme.Muted;
            AddCol(gridMtr, "onde", "Onde", 190, false).DefaultCellStyle.ForeColor = Theme.Navy700;
            AddCol(gridMtr, "perda", "Perda", 70, true);
            AddCol(gridMtr, "env", "Env", 60, true);
            AddCol(gridMtr, "rec", "Rec", 60, true);
            AddCol(gridMtr, "melhor", "Melhor", 65, true);
            AddCol(gridMtr, "med", "Média", 65, true);
            AddCol(gridMtr, "pior", "Pior", 60, true);
            AddCol(gridMtr, "ult", "Última", 65, true);
            gridMtr.Columns["nome"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            lblMtr = new Label();
            lblMtr.Height = Theme.S(46);
            lblMtr.ForeColor = Theme.Muted;
            lblMtr.Padding = new Padding(Theme.S(10), Theme.S(6), Theme.S(10), 0);
            lblMtr.BackColor = Color.White;
            lblMtr.Text = "A rota mostra cada roteador (salto) entre você e o destino. Perda só num salto do meio, que não continua até o destino, normalmente é o roteador limitando respostas de ping, não defeito.";

            // Page places the grid and the label inside one bordered box, with the label at the
            // bottom and the given controls in a toolbar above.
            return Page(gridMtr, lblMtr,
                Lbl("Destino"), cmbMtr,
                Btn("Copiar rota (texto)", false, delegate { CopyMtr(); }));
        }

        /// <summary>
        /// Builds the Wi-Fi page: summary cards above a split that puts the channel chart on the
        /// left and the list of networks on the right.
        /// </summary>
        Control BuildWifiPage()
        {
            FlowLayoutPanel cards = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Theme.BgAlt };
            cardWifiNet = new StatCard("Rede conectada"); cardWifiNet.Width = Theme.S(230);
            cardWifiBand = new StatCard("Banda / canal"); cardWifiBand.Width = Theme.S(190);
            cardWifiSignal = new StatCard("Sinal"); cardWifiSignal.Width = Theme.S(150);
            cardWifiNeighbors = new StatCard("Vizinhos no canal"); cardWifiNeighbors.Width = Theme.S(180);
            cardWifiSuggest = new StatCard("Canal mais livre"); cardWifiSuggest.Width = Theme.S(180);
            cards.Controls.AddRange(new Control[] { cardWifiNet, cardWifiBand, cardWifiSignal, cardWifiNeighbors, cardWifiSuggest });

            channelChart = new ChannelChart();

            gridWifi = MakeGrid();
            AddCol(gridWifi, "ssid", "Rede (SSID)", 200, false).DefaultCellStyle.Font = Theme.Bold;
            AddCol(gridWifi, "sinal", "Sinal", 65, true);
            AddCol(gridWifi, "banda", "Banda", 75, false);
            AddCol(gridWifi, "canal", "Canal", 60, true);
            AddCol(gridWifi, "radio", "Padrão", 85, false).DefaultCellStyle.ForeColor = Theme.Muted;
            AddCol(gridWifi, "obs", "Situação", 210, false);
            AddCol(gridWifi, "bssid", "BSSID", 140, false).DefaultCellStyle.ForeColor = Theme.Muted;
            gridWifi.Columns["obs"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            // Two columns at 48% and 52% of the width, with inner margins that leave a gap between
            // the two boxes.
            TableLayoutPanel split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.BgAlt };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            Control cChart = Bordered(channelChart), cGrid = Bordered(gridWifi);
            cChart.Margin = new Padding(0, 0, Theme.S(6), 0);
            cGrid.Margin = new Padding(Theme.S(6), 0, 0, 0);
            split.Controls.Add(cChart, 0, 0);
            split.Controls.Add(cGrid, 1, 0);

            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.BgAlt };
            p.Controls.Add(split);
            p.Controls.Add(cards);
            ResetWifi();
            return p;
        }

        /// <summary>
        /// Clears every Wi-Fi view. It also restores the band card's caption, because FillWifi
        /// renames that card when the machine is not on Wi-Fi.
        /// </summary>
        void ResetWifi()
        {
            cardWifiNet.Set("-", "", Theme.Line);
            cardWifiBand.Caption = "Banda / canal"; cardWifiBand.Set("-", "", Theme.Line);
            cardWifiSignal.Set("-", "", Theme.Line);
            cardWifiNeighbors.Set("-", "", Theme.Line);
            cardWifiSuggest.Set("-", "", Theme.Line);
            channelChart.Survey = null;
            channelChart.Invalidate();
            gridWifi.Rows.Clear();
        }

        /// <summary>
        /// Called once for each new survey object. It reads the connected interface's details from
        /// li and the nearby networks from w.
        /// </summary>
        void FillWifi(WifiSurvey w, LocalInfo li)
        {
            channelChart.Survey = w;
            channelChart.Invalidate();
            WifiNetwork own = w.Own;
            // The band, neighbour and suggestion cards are set only when the survey has identified
            // the connected network (Own). Without it, they keep their placeholders.
            if (li.Wifi)
            {
                cardWifiNet.Set(li.WifiSsid.Length > 0 ? li.WifiSsid : "-", li.WifiRx.Length > 0 ? "taxa " + li.WifiRx + " / " + li.WifiTx + " Mbps" : "", Theme.Cyan400);
                if (own != null)
                {
                    // A 2.4 GHz connection is coloured as a warning, and any other band as good.
                    cardWifiBand.Set(own.BandShort + " · " + own.Channel, own.Radio, own.Is24 ? Theme.Warn : Theme.Up);
                    // Warns when any interferer is strong or there are at least four of them. For
                    // example, three weak interferers show as good, and a fourth turns the card to
                    // warning.
                    cardWifiNeighbors.Set(w.Interferers.Count.ToString(), w.Strong > 0 ? w.Strong + " com sinal forte" : "nenhum forte", w.Strong > 0 || w.Interferers.Count >= 4 ? Theme.Warn : Theme.Up);
                    // A Suggested value above zero names a better channel. Zero or less means the
                    // current channel is kept.
                    cardWifiSuggest.Set(w.Suggested > 0 ? "Canal " + w.Suggested : "Atual", w.Suggested > 0 ? "trocar no roteador" : "canal atual já é o melhor", w.Suggested > 0 ? Theme.Warn : Theme.Up);
                }
                // A negative signal means it is unknown, and the card keeps its dash. Thresholds:
                // 70 or more is good, 50 to 69 is fair, below 50 is weak; for example, 65% shows
                // as fair in the warning colour.
                if (li.WifiSignal >= 0)
                {
                    cardWifiSignal.Set(li.WifiSignal + "%", li.WifiSignal >= 70 ? "bom" : li.WifiSignal >= 50 ? "regular" : "fraco", li.WifiSignal >= 70 ? Theme.Up : (li.WifiSignal >= 50 ? Theme.Warn : Theme.Down));
                }
            }
            else
            {
                // On a wired connection the band card is reused to show the count of nearby access
                // points, with a different caption.
                cardWifiNet.Set("Não conectado", "o teste está pelo cabo", Theme.Line);
                cardWifiBand.Caption = "Redes ao redor";
                cardWifiBand.Set(w.Networks.Count.ToString(), "pontos de acesso ao redor", Theme.Cyan400);
            }

            // Sorts a copy so the survey's own list keeps its order.
            List<WifiNetwork> sorted = new List<WifiNetwork>(w.Networks);
            sorted.Sort(delegate(WifiNetwork x, WifiNetwork y)
            {
                // true compares above false, so comparing y to x puts the connected network first;
                // the rest follow by descending signal. For example, own at 40% with others at 80%
                // and 60% gives the order own, 80, 60.
                if (x.Own != y.Own) { return y.Own.CompareTo(x.Own); }
                return y.Signal.CompareTo(x.Signal);
            });

            foreach (WifiNetwork n in sorted)
            {
                // Checked in this order: own connection, another radio of the same network, then
                // interferer, marked strong at or above StrongThreshold. Any other network gets an
                // empty note.
                string note = n.Own ? "sua conexão"
                    : n.SameNetwork ? "sua rede (outro rádio/ponto)"
                    : w.Interferers.Contains(n) ? (n.Signal >= WifiSurvey.StrongThreshold ? "interfere (forte)" : "interfere")
                    : "";
                // Values are passed in column order. A hidden network's empty SSID is shown with a
                // label instead.
                int row = gridWifi.Rows.Add(n.Ssid.Length > 0 ? n.Ssid : "(rede oculta)",
                    n.Signal + "%", n.BandShort, n.Channel, n.Radio, note, n.Bssid);
                DataGridViewRow r = gridWifi.Rows[row];
                if (n.Own)
                {
                    r.DefaultCellStyle.BackColor = Theme.CyanSoft;
                }
                // Colours the note column: blue for the user's own network, Down for strong
                // signals, Warn for the rest. A row with an empty note shows nothing, so its
                // colour has no effect.
                r.Cells[5].Style.ForeColor = n.Own || n.SameNetwork ? Theme.Blue500 : (n.Signal >= WifiSurvey.StrongThreshold ? Theme.Down : Theme.Warn);
            }
        }

        /// <summary>
        /// Builds two grids, one for DNS servers and one for site checks, under section headings.
        /// RefreshUi fills them once per run.
        /// </summary>
        Control BuildDnsPage()
        {
            gridDns = MakeGrid();
            AddCol(gridDns, "srv", "Servidor DNS", 130, false).DefaultCellStyle.Font = Theme.Bold;
            AddCol(gridDns, "tipo", "Tipo", 230, false).DefaultCellStyle.ForeColor = Theme.Navy700;
            AddCol(gridDns, "med", "Média", 75, true);
            AddCol(gridDns, "falhas", "Falhas", 70, true);
            AddCol(gridDns, "det", "Consultas", 300, false).DefaultCellStyle.ForeColor = Theme.Muted;
            gridDns.Columns["det"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            gridSites = MakeGrid();
            AddCol(gridSites, "svc", "Serviço", 170, false).DefaultCellStyle.Font = Theme.Bold;
            AddCol(gridSites, "host", "Endereço", 180, false).DefaultCellStyle.ForeColor = Theme.Muted;
            AddCol(gridSites, "ip", "IP", 130, false);
            AddCol(gridSites, "dns", "DNS", 70, true);
            AddCol(gridSites, "con", "Conexão", 80, true);
            AddCol(gridSites, "res", "Resultado", 200, false);
            gridSites.Columns["res"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 4;
            layout.ColumnCount = 1;
            layout.BackColor = Theme.BgAlt;
            // The heading rows size to their text, and the two grids share the remaining height
            // equally.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0f));
            layout.Controls.Add(Section("DNS: consulta direta a cada servidor, sem o cache do Windows"), 0, 0);
            layout.Controls.Add(Bordered(gridDns), 0, 1);
            layout.Controls.Add(Section("Sites: resolução de nome + conexão HTTPS (porta 443)"), 0, 2);
            layout.Controls.Add(Bordered(gridSites), 0, 3);
            return layout;
        }

        /// <summary>
        /// Builds a key/value grid from LocalInfo.Rows beside a read-only text box holding raw
        /// command output. RefreshUi appends the raw Wi-Fi survey output to that box later.
        /// </summary>
        Control BuildLocalPage()
        {
            gridLocal = MakeGrid();
            AddCol(gridLocal, "k", "Item", 200, false).DefaultCellStyle.ForeColor = Theme.Muted;
            AddCol(gridLocal, "v", "Valor", 400, false).DefaultCellStyle.Font = Theme.Bold;
            gridLocal.Columns["v"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            txtLocalRaw = new TextBox();
            txtLocalRaw.Multiline = true;
            txtLocalRaw.ReadOnly = true;
            txtLocalRaw.ScrollBars = ScrollBars.Both;
            txtLocalRaw.WordWrap = false;
            txtLocalRaw.Font = Theme.Mono;
            txtLocalRaw.BackColor = Color.White;
            txtLocalRaw.BorderStyle = BorderStyle.None;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 2;
            layout.RowCount = 1;
            layout.BackColor = Theme.BgAlt;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            Control left = Bordered(gridLocal), right = Bordered(txtLocalRaw);
            left.Margin = new Padding(0, 0, Theme.S(6), 0);
            right.Margin = new Padding(Theme.S(6), 0, 0, 0);
            layout.Controls.Add(left, 0, 0);
            layout.Controls.Add(right, 1, 0);
            return layout;
        }

        /// <summary>
        /// Builds the options page. Each control reads its starting value from config with a
        /// fallback, and SaveOptions writes the same keys back.
        /// </summary>
        Control BuildOptionsPage()
        {
            FlowLayoutPanel p = new FlowLayoutPanel();
            p.Dock = DockStyle.Fill;
            p.FlowDirection = FlowDirection.TopDown;
            p.WrapContents = false;
            p.AutoScroll = true;
            p.BackColor = Color.White;
            p.Padding = new Padding(Theme.S(20), Theme.S(10), Theme.S(20), Theme.S(10));

            txtTargets = new TextBox();
            txtTargets.Multiline = true;
            txtTargets.Width = Theme.S(520);
            txtTargets.Height = Theme.S(130);
            txtTargets.ScrollBars = ScrollBars.Vertical;
            txtTargets.BorderStyle = BorderStyle.FixedSingle;
            txtTargets.Font = Theme.Mono;
            // Starts from the saved targets, or from DiagnosisOptions.DefaultTargets when none
            // have been saved.
            txtTargets.Text = Config.Get(config, "destinos", DiagnosisOptions.DefaultTargets);

            // A box is checked only when its stored value is exactly "1"; any other text unchecks
            // it.
            chkGateway = Chk("Testar o roteador local (gateway)", Config.Get(config, "gateway", "1") == "1");
            chkMtr = Chk("Rota (MTR) até cada destino", Config.Get(config, "mtr", "1") == "1");
            chkDns = Chk("Teste de DNS", Config.Get(config, "dns", "1") == "1");
            chkSites = Chk("Acesso a sites populares", Config.Get(config, "sites", "1") == "1");
            chkSpeed = Chk("Teste de velocidade (consome banda por ~25 s)", Config.Get(config, "velocidade", "1") == "1");
            chkPublic = Chk("Identificar IP público e provedor (ipinfo.io)", Config.Get(config, "ippublico", "1") == "1");
            chkIpv6 = Chk("Teste de IPv6 (endereço, ping, DNS e HTTPS por IPv6)", Config.Get(config, "ipv6", "1") == "1");
            chkWifi = Chk("Análise do Wi-Fi (banda, canal e redes vizinhas)", Config.Get(config, "wifi", "1") == "1");

            txtSpeedUrl = new TextBox();
            txtSpeedUrl.Width = Theme.S(520);
            txtSpeedUrl.BorderStyle = BorderStyle.FixedSingle;
            txtSpeedUrl.Text = Config.Get(config, "servidor_velocidade", "");

            numInterval = new NumericUpDown();
            numInterval.Minimum = 200; numInterval.Maximum = 10000; numInterval.Increment = 100;
            numInterval.Width = Theme.S(90);
            numInterval.BorderStyle = BorderStyle.FixedSingle;
            int iv;
            // Clamped before assigning, because NumericUpDown.Value throws when set outside
            // Minimum..Maximum. For example, a stored 50 becomes 200, and non-numeric text becomes
            // 1000.
            numInterval.Value = int.TryParse(Config.Get(config, "intervalo", "1000"), out iv) ? Math.Max(200, Math.Min(10000, iv)) : 1000;
            numSize = new NumericUpDown();
            numSize.Minimum = 0; numSize.Maximum = 1472;
            numSize.Width = Theme.S(90);
            numSize.BorderStyle = BorderStyle.FixedSingle;
            int sz;
            // Clamped to 0..1472 for the same reason, with a fallback of 32.
            numSize.Value = int.TryParse(Config.Get(config, "tamanho", "32"), out sz) ? Math.Max(0, Math.Min(1472, sz)) : 32;

            p.Controls.Add(Section("Destinos (um por linha: endereço e descrição)"));
            p.Controls.Add(txtTargets);
            p.Controls.Add(Hint("Exemplos: o IP de um servidor da empresa, de um jogo ou do sistema que está lento. O roteador local é incluído automaticamente."));
            Button resetTargets = Btn("Restaurar destinos padrão", false, delegate { txtTargets.Text = DiagnosisOptions.DefaultTargets; });
            resetTargets.Margin = new Padding(0, Theme.S(4), 0, Theme.S(8));
            p.Controls.Add(resetTargets);

            p.Controls.Add(Section("Testes"));
            p.Controls.Add(chkGateway);
            p.Controls.Add(chkMtr);
            p.Controls.Add(chkIpv6);
            p.Controls.Add(chkWifi);
            p.Controls.Add(chkDns);
            p.Controls.Add(chkSites);
            p.Controls.Add(chkSpeed);
            p.Controls.Add(chkPublic);

            p.Controls.Add(Section("Servidor do teste de velocidade"));
            p.Controls.Add(txtSpeedUrl);
            p.Controls.Add(Hint("Vazio = Cloudflare (servidor mais próximo, recomendado). Para usar um servidor LibreSpeed próprio, informe a pasta do backend, ex.: https://speed.seuprovedor.com.br/backend (precisa ter garbage.php e empty.php)."));

            p.Controls.Add(Section("Ping"));
            FlowLayoutPanel pingRow = new FlowLayoutPanel();
            pingRow.AutoSize = true;
            pingRow.WrapContents = false;
            pingRow.Margin = Padding.Empty;
            pingRow.Controls.Add(Lbl("Intervalo (ms)"));
            pingRow.Controls.Add(numInterval);
            pingRow.Controls.Add(Lbl("Tamanho do pacote (bytes)"));
            pingRow.Controls.Add(numSize);
            p.Controls.Add(pingRow);
            p.Controls.Add(Hint("Padrão: 1000 ms e 32 bytes, igual ao ping do Windows. As opções são salvas automaticamente ao iniciar um teste."));
            return p;
        }

        /// <summary>
        /// Adds a page and its nav button. The click handler captures a local index, so each button
        /// keeps its own page position.
        /// </summary>
        void AddPage(FlowLayoutPanel nav, string title, Control content)
        {
            TabPage page = new TabPage(title);
            page.BackColor = Theme.BgAlt;
            page.Padding = new Padding(Theme.S(14), Theme.S(12), Theme.S(14), Theme.S(12));
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
            // Read right after the Add call, so it is the new page's position.
            int index = tabs.TabPages.Count - 1;
            NavButton b = new NavButton(title);
            b.Click += delegate { SelectTab(index); };
            navButtons.Add(b);
            nav.Controls.Add(b);
        }

        /// <summary>
        /// Ignores an out-of-range index. Otherwise it selects the page and highlights only the
        /// matching nav button, so the nav bar and the visible page stay in step.
        /// </summary>
        void SelectTab(int index)
        {
            if (index < 0 || index >= tabs.TabCount) { return; }
            tabs.SelectedIndex = index;
            for (int i = 0; i < navButtons.Count; i++)
            {
                navButtons[i].Selected = i == index;
            }
        }

        // --------------------------------------------------------------- widgets
        static Label Lbl(string text)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(Theme.S(6), Theme.S(10), Theme.S(2), 0) };
        }

        static Label Section(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = Theme.Bold, ForeColor = Theme.Navy800, Margin = new Padding(0, Theme.S(12), 0, Theme.S(6)) };
        }

        static Label Hint(string text)
        {
            // MaximumSize with a width and a height of 0 lets AutoSize wrap the text at that width
            // and grow as tall as needed.
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(Theme.S(620), 0), ForeColor = Theme.Muted, Font = Theme.Small, Margin = new Padding(0, Theme.S(4), 0, Theme.S(4)) };
        }

        static CheckBox Chk(string text, bool value)
        {
            return new CheckBox { Text = text, Checked = value, AutoSize = true, ForeColor = Theme.Ink, Margin = new Padding(0, Theme.S(4), 0, Theme.S(2)) };
        }

        /// <summary>
        /// The 1-pixel padding lets the Line-coloured panel show as a border around the content.
        /// The content is forced to Fill, which replaces any Dock set on it earlier; callers set
        /// Dock and Height on the returned box instead.
        /// </summary>
        static Control Bordered(Control content)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.BackColor = Theme.Line;
            p.Padding = new Padding(1);
            content.Dock = DockStyle.Fill;
            p.Controls.Add(content);
            return p;
        }

        /// <summary>
        /// The bordered content fills the page, bottom (when not null) docks inside the same
        /// border, and the toolbar is added last so it docks first along the top.
        /// </summary>
        static Control Page(Control content, Control bottom, params Control[] toolbar)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.BackColor = Theme.BgAlt;
            Panel border = new Panel();
            border.Dock = DockStyle.Fill;
            border.BackColor = Theme.Line;
            border.Padding = new Padding(1);
            content.Dock = DockStyle.Fill;
            border.Controls.Add(content);
            if (bottom != null)
            {
                bottom.Dock = DockStyle.Bottom;
                border.Controls.Add(bottom);
            }
            p.Controls.Add(border);
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.AutoSize = true;
            bar.WrapContents = true;
            bar.BackColor = Theme.BgAlt;
            bar.Padding = new Padding(0, 0, 0, Theme.S(8));
            bar.Controls.AddRange(toolbar);
            p.Controls.Add(bar);
            return p;
        }

        /// <summary>
        /// Creates a read-only grid with no user editing and full-row selection. DoubleBuffered is
        /// a protected property, so it is set through reflection; it is on for every grid because
        /// the grids are rewritten every half second.
        /// </summary>
        static DataGridView MakeGrid()
        {
            DataGridView g = new DataGridView();
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(g, true, null);
            Theme.StyleGrid(g);
            return g;
        }

        /// <summary>
        /// Adds an unsortable text column. The width is given unscaled and passed through Theme.S.
        /// right aligns both the cells and the header for numbers. With sorting off, row i stays at
        /// the position the refresh code writes by index.
        /// </summary>
        static DataGridViewColumn AddCol(DataGridView g, string name, string header, int width, bool right)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name;
            c.HeaderText = header;
            c.Width = Theme.S(width);
            if (right)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            g.Columns.Add(c);
            return c;
        }

        static Button Btn(string text, bool primary, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            Theme.StyleButton(b, primary);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Grows or shrinks the grid to n rows, adding and removing only at the end, so existing
        /// rows stay in place and only changed cells are rewritten. For example, with 5 rows and n
        /// = 3, the last row is removed and then the new last row.
        /// </summary>
        static void SetRows(DataGridView g, int n)
        {
            while (g.Rows.Count < n)
            {
                g.Rows.Add();
            }
            while (g.Rows.Count > n)
            {
                g.Rows.RemoveAt(g.Rows.Count - 1);
            }
        }

        /// <summary>
        /// Writes a value as a string, turning null into "", and only when it differs from the
        /// string already in the cell. This avoids repainting unchanged cells on every tick. A cell
        /// holding no string, such as a new empty row, always gets written.
        /// </summary>
        static void SetCell(DataGridViewRow r, int col, object v)
        {
            string s = v == null ? "" : v.ToString();
            if (!object.Equals(r.Cells[col].Value as string, s))
            {
                r.Cells[col].Value = s;
            }
        }

        // ------------------------------------------------------------- actions
        DiagnosisOptions ReadOptions(int durationOverride)
        {
            DiagnosisOptions o = new DiagnosisOptions();
            o.Gateway = chkGateway.Checked;
            o.Mtr = chkMtr.Checked;
            o.Dns = chkDns.Checked;
            o.Sites = chkSites.Checked;
            o.Speed = chkSpeed.Checked;
            o.PublicIp = chkPublic.Checked;
            o.Ipv6 = chkIpv6.Checked;
            o.Wifi = chkWifi.Checked;
            o.SpeedUrl = txtSpeedUrl.Text.Trim();
            o.DurationSec = durationOverride >= 0 ? durationOverride : DurationSecs[cmbDuration.SelectedIndex];
            o.IntervalMs = (int)numInterval.Value;
            o.PacketSize = (int)numSize.Value;
            // Targets come from the text box and can be empty; StartDiagnosis decides whether that
            // is allowed.
            o.Targets.AddRange(DiagnosisOptions.ParseTargets(txtTargets.Text));
            return o;
        }

        /// <summary>
        /// Persists every option under the keys BuildUi and BuildOptionsPage read. Numbers use the
        /// invariant culture, so the int.TryParse calls there read them back.
        /// </summary>
        void SaveOptions()
        {
            config["destinos"] = txtTargets.Text;
            config["gateway"] = chkGateway.Checked ? "1" : "0";
            config["mtr"] = chkMtr.Checked ? "1" : "0";
            config["dns"] = chkDns.Checked ? "1" : "0";
            config["sites"] = chkSites.Checked ? "1" : "0";
            config["velocidade"] = chkSpeed.Checked ? "1" : "0";
            config["ippublico"] = chkPublic.Checked ? "1" : "0";
            config["ipv6"] = chkIpv6.Checked ? "1" : "0";
            config["wifi"] = chkWifi.Checked ? "1" : "0";
            config["servidor_velocidade"] = txtSpeedUrl.Text.Trim();
            config["intervalo"] = numInterval.Value.ToString(CultureInfo.InvariantCulture);
            config["tamanho"] = numSize.Value.ToString(CultureInfo.InvariantCulture);
            config["duracao"] = cmbDuration.SelectedIndex.ToString(CultureInfo.InvariantCulture);
            Config.Save(config);
        }

        /// <summary>
        /// Starts a run unless one is still going. The run needs at least one target or the gateway
        /// check; without either, it shows a message and opens the options page instead.
        /// </summary>
        void StartDiagnosis(int durationOverride)
        {
            if (diag != null && !diag.Done) { return; }
            DiagnosisOptions o = ReadOptions(durationOverride);
            if (o.Targets.Count == 0 && !o.Gateway)
            {
                MessageBox.Show(this, "Informe pelo menos um destino na aba Opções.", Text);
                SelectTab(tabs.TabCount - 1);
                return;
            }
            // Unattended runs do not save options, so command-line overrides such as --no-speed
            // are not written to the config.
            if (autoSeconds < 0) { SaveOptions(); }

            // Resets per-run state: a new findings list, the completion flag, and lastEval, so the
            // first tick evaluates at once.
            diag = new Diagnosis(o);
            findings = new List<Finding>();
            finishedHandled = false;
            lastEval = DateTime.MinValue;
            // Emptying the chart list makes SyncTargets rebuild once the new run has targets,
            // because it compares counts.
            chart.Targets = new List<Target>();
            cmbMtr.Items.Clear();
            // The grids must be cleared, because the Fill methods only fill a grid that has no
            // rows.
            gridMtr.Rows.Clear();
            gridPing.Rows.Clear();
            gridDns.Rows.Clear();
            gridSites.Rows.Clear();
            gridLocal.Rows.Clear();
            gridFindings.Rows.Clear();
            txtLocalRaw.Text = "";
            wifiShown = null;
            ResetWifi();
            ResetCards();
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            btnReport.Enabled = btnCopy.Enabled = false;
            cmbDuration.Enabled = false;
            // A background thread does not keep the process alive on exit. The thread only runs
            // diag.Run; the UI learns of progress by polling.
            worker = new Thread(diag.Run);
            worker.IsBackground = true;
            worker.Name = "diagnostico";
            worker.Start();
            SelectTab(0);
            // Refreshes right away so the new state appears without waiting up to half a second
            // for the timer.
            RefreshUi();
        }

        /// <summary>
        /// Only asks the run to cancel. Buttons are re-enabled later by RefreshUi, once Done
        /// becomes true.
        /// </summary>
        void StopDiagnosis()
        {
            if (diag == null || diag.Done) { return; }
            diag.Cancel();
            btnStop.Enabled = false;
            lblStatus.Text = "Parando...";
        }

        /// <summary>
        /// While a run is active, an interactive user must confirm the close; declining cancels it.
        /// Otherwise the run is cancelled and the worker is given up to 5 seconds to finish. The
        /// timer is stopped so no tick runs against a closing form.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (diag != null && !diag.Done)
            {
                if (autoSeconds < 0 && MessageBox.Show(this, "Há um teste em andamento. Deseja interromper e sair?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                diag.Cancel();
                if (worker != null) { worker.Join(5000); }
            }
            uiTimer.Stop();
        }

        // ----------------------------------------------------------------- refresh
        void RefreshUi()
        {
            if (diag == null) { return; }
            Diagnosis d = diag;
            bool done = d.Done;

            // An empty row count doubles as "not yet filled", so these views fill once per run. A
            // result with no rows is filled again on every tick, with no visible effect.
            if (d.Local != null && gridLocal.Rows.Count == 0) { FillLocal(d.Local); }
            SyncTargets(d);
            RefreshPing(d);
            RefreshMtr();
            if (d.Dns != null && gridDns.Rows.Count == 0) { FillDns(d.Dns); }
            if (d.Sites != null && gridSites.Rows.Count == 0) { FillSites(d.Sites); }
            // Only a survey object different from the last one drawn is rendered. Its raw text
            // goes into the same box as the local command output, with line feeds turned into the
            // CRLF a TextBox needs.
            if (d.Wifi != null && !ReferenceEquals(wifiShown, d.Wifi))
            {
                wifiShown = d.Wifi;
                FillWifi(d.Wifi, d.Local);
                if (d.Wifi.Raw.Length > 0)
                {
                    txtLocalRaw.AppendText("\r\n\r\nRedes Wi-Fi ao redor (netsh wlan show networks mode=bssid)\r\n" + d.Wifi.Raw.Replace("\n", "\r\n"));
                }
            }
            // The chart reads the targets' live data when it paints, so it is invalidated on every
            // tick.
            chart.Invalidate();

            // Findings are re-evaluated at most every two seconds while running, and always on the
            // tick that sees the run done.
            if (done || (DateTime.Now - lastEval).TotalSeconds >= 2)
            {
                lastEval = DateTime.Now;
                findings = Analyzer.Evaluate(d, customer);
                FillFindings();
            }
            RefreshCards(d);

            // Stays -1 unless a fixed-duration ping phase is running; the completion call also
            // passes -1.
            double ratio = -1;
            string phase;
            TimeSpan elapsed = d.Elapsed;
            if (!done)
            {
                // Chooses the status text: ping progress against a fixed duration, ping time for a
                // continuous run, the live speed-test figure, or just the phase name.
                if (d.PingStarted != DateTime.MinValue && d.Options.DurationSec > 0)
                {
                    // Capped at 1 so the progress never goes past full.
                    ratio = Math.Min(1, d.PingSeconds / d.Options.DurationSec);
                    phase = d.Phase + " · " + Fmt.Clock(TimeSpan.FromSeconds(d.PingSeconds))
                            + " de " + Fmt.Clock(TimeSpan.FromSeconds(d.Options.DurationSec))
                            + ". Você pode usar a internet normalmente, mas evite downloads pesados.";
                }
                else if (d.PingStarted != DateTime.MinValue)
                {
                    phase = d.Phase + " · " + Fmt.Clock(TimeSpan.FromSeconds(d.PingSeconds)) + " (contínuo: clique em Parar para encerrar)";
                }
                else if (d.Speed != null && d.Speed.LivePhase.Length > 0)
                {
                    phase = "Medindo velocidade de " + d.Speed.LivePhase + ": " + Fmt.Mbps(d.Speed.LiveMbps) + "...";
                }
                else
                {
                    phase = d.Phase + "...";
                }
                // The banner takes the colour of the worst finding so far, and the headline is
                // added at Warn or worse. The >= comparison depends on the declared order of
                // Level.
                Level worst = Analyzer.Worst(findings);
                Color banner = worst == Level.Bad ? Theme.Down : (worst == Level.Warn ? Theme.Warn : Theme.Navy700);
                verdict.Set(worst >= Level.Warn ? "Teste em andamento · " + Analyzer.Headline(worst).ToLower(Fmt.Br) : "Teste em andamento",
                    phase, banner, ratio);
                header.StatusText = "Testando  " + Fmt.Clock(elapsed);
                header.StatusColor = Theme.Cyan400;
                lblStatus.Text = d.Phase + "...";
                lblClock.Text = "Início " + d.Started.ToString("HH:mm:ss") + " · " + Fmt.Clock(elapsed);
            }
            header.Invalidate();

            // Runs once per run, on the first tick that sees Done.
            if (done && !finishedHandled)
            {
                finishedHandled = true;
                Level worst = Analyzer.Worst(findings);
                bool measured = false;
                // A run counts as measured if any target sent at least one ping.
                foreach (Target t in d.Targets) { if (t.PingSnapshot().Sent > 0) { measured = true; } }
                // A phase starting with the error prefix means failure. Otherwise the headline is
                // used when anything was measured, and "interrupted" when nothing was, for example
                // when the run is stopped before pings, DNS or the speed test produce results.
                string head = d.Phase.StartsWith("Erro") ? "Falha ao executar o teste"
                    : (measured || d.Speed != null || d.Dns != null ? Analyzer.Headline(worst) : "Teste interrompido");
                verdict.Set(head,
                    "Concluído às " + d.Finished.ToString("HH:mm:ss") + " (" + Fmt.Duration(d.Finished - d.Started) + ")."
                    + " Clique em \"Gerar relatório\" para salvar e enviar à operadora.",
                    Theme.Of(worst == Level.Info ? Level.Ok : worst), -1);
                header.StatusText = head;
                header.StatusColor = Theme.Of(worst == Level.Info ? Level.Ok : worst);
                lblStatus.Text = d.Phase.StartsWith("Erro") ? d.Phase : "Teste concluído. Gere o relatório para enviar à operadora ou ao suporte.";
                lblClock.Text = d.Started.ToString("dd/MM HH:mm:ss") + " – " + d.Finished.ToString("HH:mm:ss");
                btnStart.Enabled = true;
                btnStop.Enabled = false;
                btnReport.Enabled = btnCopy.Enabled = true;
                cmbDuration.Enabled = true;
                // An interactive run plays a sound, and any failure to play it is swallowed. An
                // unattended run hands off to AutoFinish, which saves the output and closes the
                // form.
                if (autoSeconds < 0)
                {
                    try { System.Media.SystemSounds.Asterisk.Play(); }
                    catch { }
                }
                else
                {
                    AutoFinish();
                }
            }
        }

        /// <summary>
        /// Puts dashes and neutral colours on every summary card.
        /// </summary>
        void ResetCards()
        {
            cardLoss.Set("-", "pior destino", Theme.Line);
            cardLatency.Set("-", "destinos da internet", Theme.Line);
            cardJitter.Set("-", "variação da latência", Theme.Line);
            cardDrops.Set("-", "internet fora do ar", Theme.Line);
            cardDown.Set("-", "", Theme.Line);
            cardUp.Set("-", "", Theme.Line);
            cardLink.Set("-", "", Theme.Line);
            cardIpv6.Set("-", "", Theme.Line);
        }

        /// <summary>
        /// Summarises the external IPv4 targets that have at least one reply. Loss and jitter show
        /// the worst target, latency shows the mean of the averages; for example, averages of 20
        /// and 40 ms give 30 ms. A target with no replies is skipped, so it affects none of these
        /// cards.
        /// </summary>
        void RefreshCards(Diagnosis d)
        {
            double worstLoss = 0, sumAvg = 0, worstJit = 0;
            int measured = 0;
            Level worstLevel = Level.Ok;
            foreach (Target t in d.ExternalV4())
            {
                PingStats s = t.PingSnapshot();
                // Skipping here also keeps measured at zero when nothing has replied, so the cards
                // keep their placeholders and the division below cannot be by zero.
                if (s.Recv == 0) { continue; }
                worstLoss = Math.Max(worstLoss, s.LossPct);
                if (Analyzer.LossLevel(s) > worstLevel) { worstLevel = Analyzer.LossLevel(s); }
                sumAvg += s.Avg;
                worstJit = Math.Max(worstJit, s.Jitter);
                measured++;
            }
            if (measured > 0)
            {
                sumAvg /= measured;
                cardLoss.Set(Fmt.Pct(worstLoss), "pior destino", Theme.Of(worstLevel));
                cardLatency.Set(Fmt.Ms(sumAvg) + " ms", "destinos da internet", sumAvg >= Analyzer.LatencyBad ? Theme.Down : (sumAvg >= Analyzer.LatencyWarn ? Theme.Warn : Theme.Up));
                cardJitter.Set(Fmt.Ms(worstJit) + " ms", "variação da latência", worstJit >= Analyzer.JitterBad ? Theme.Down : (worstJit >= Analyzer.JitterWarn ? Theme.Warn : Theme.Up));
                int outages = d.InternetOutages().Count;
                cardDrops.Set(outages.ToString(), "internet fora do ar", outages > 0 ? Theme.Down : Theme.Up);
            }

            if (d.Speed != null)
            {
                bool live = !d.Done && d.Speed.LivePhase.Length > 0;
                // Shows the final figure once it is known (0 or more). Before that, during the
                // matching live phase, it shows the live rate, and otherwise a dash.
                cardDown.Set(d.Speed.DownMbps >= 0 ? Fmt.Mbps(d.Speed.DownMbps) : (live && d.Speed.LivePhase == "download" ? Fmt.Mbps(d.Speed.LiveMbps) : "-"),
                    PlanHint(d.Speed.DownMbps, customer.PlanDown, live && d.Speed.LivePhase == "download"), Theme.Cyan400);
                cardUp.Set(d.Speed.UpMbps >= 0 ? Fmt.Mbps(d.Speed.UpMbps) : (live && d.Speed.LivePhase == "upload" ? Fmt.Mbps(d.Speed.LiveMbps) : "-"),
                    PlanHint(d.Speed.UpMbps, customer.PlanUp, live && d.Speed.LivePhase == "upload"), Theme.Cyan400);
            }

            if (d.Ipv6 != null)
            {
                Ipv6Result r = d.Ipv6;
                Level lv = Level.Info;
                // Takes the level of the last finding in the IPv6 area, or Info when there is
                // none.
                foreach (Finding f in findings) { if (f.Area == "IPv6") { lv = f.Level; } }
                // Without a global IPv6 address the card reads inactive. With one, it shows
                // failure at Bad, and otherwise the HTTPS time when one was measured.
                if (!r.HasGlobal) { cardIpv6.Set("Inativo", "sem IPv6 público", Theme.Muted); }
                else { cardIpv6.Set(lv == Level.Bad ? "Falha" : "Ativo", lv == Level.Bad ? "não navega" : (r.TcpMs >= 0 ? "HTTPS " + Fmt.Ms(r.TcpMs) + " ms" : ""), Theme.Of(lv == Level.Info ? Level.Ok : lv)); }
            }

            if (d.Local != null)
            {
                LocalInfo li = d.Local;
                // On Wi-Fi, shows the signal and warns below 50%. A connection type starting with
                // "Cabo" is shortened, and a wired link is green only when a gateway was found.
                // The detail line prefers the provider organisation over the bare public IP.
                cardLink.Set(li.Wifi ? "Wi-Fi" + (li.WifiSignal >= 0 ? " · " + li.WifiSignal + "%" : "") : (li.ConnectionType.StartsWith("Cabo") ? "Cabo" : li.ConnectionType),
                    li.PublicOrg.Length > 0 ? li.PublicOrg : li.PublicIp,
                    li.Wifi ? (li.WifiSignal >= 0 && li.WifiSignal < 50 ? Theme.Warn : Theme.Cyan400) : (li.Gateway != null ? Theme.Up : Theme.Down));
            }
        }

        /// <summary>
        /// Gives the share of the contracted speed as a rounded percentage; for example, 80 Mbps on
        /// a 100 Mbps plan gives "80% do contratado". It returns empty when nothing was measured,
        /// and when plan is zero, negative or NaN, since !(plan &gt; 0) is true for NaN as well.
        /// </summary>
        static string PlanHint(double v, double plan, bool live)
        {
            if (live) { return "medindo..."; }
            if (v < 0 || !(plan > 0)) { return ""; }
            return (v / plan * 100.0).ToString("0", Fmt.Br) + "% do contratado";
        }

        /// <summary>
        /// Groups the findings Bad, Warn, Info, Ok, keeping the analyzer's order inside each level.
        /// The grid is resized and rewritten in place, so unchanged rows are not rebuilt.
        /// </summary>
        void FillFindings()
        {
            List<Finding> ordered = new List<Finding>();
            foreach (Level lv in new[] { Level.Bad, Level.Warn, Level.Info, Level.Ok })
            {
                foreach (Finding f in findings) { if (f.Level == lv) { ordered.Add(f); } }
            }
            SetRows(gridFindings, ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
            {
                DataGridViewRow r = gridFindings.Rows[i];
                SetCell(r, 0, "●  " + ReportBuilder.LevelText(ordered[i].Level));
                // The selection colour is set too, so a selected row keeps its level colour.
                r.Cells[0].Style.ForeColor = Theme.Of(ordered[i].Level);
                r.Cells[0].Style.SelectionForeColor = Theme.Of(ordered[i].Level);
                SetCell(r, 1, ordered[i].Area);
                SetCell(r, 2, ordered[i].Text);
            }
        }

        /// <summary>
        /// Rebuilds when the run's target count differs from the chart's, relying on a change in
        /// count to reveal new targets. The chart gets a copy of the list rather than the run's own
        /// list.
        /// </summary>
        void SyncTargets(Diagnosis d)
        {
            List<Target> all = d.Targets;
            if (chart.Targets.Count == all.Count) { return; }
            chart.Targets = new List<Target>(all);
            cmbMtr.Items.Clear();
            foreach (Target t in d.Targets)
            {
                // Only targets with the route check on and a resolved IP can be picked for the
                // route view.
                if (!t.Mtr || t.Ip == null) { continue; }
                cmbMtr.Items.Add(new MtrItem(t));
            }
            // Setting the index fires SelectedIndexChanged, which draws the first route.
            if (cmbMtr.Items.Count > 0) { cmbMtr.SelectedIndex = 0; }
        }

        /// <summary>
        /// Rewrites the ping grid from chart.Targets, so row i, its colour swatch and the chart
        /// series all refer to the same target.
        /// </summary>
        void RefreshPing(Diagnosis d)
        {
            List<Target> all = chart.Targets;
            SetRows(gridPing, all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                Target t = all[i];
                DataGridViewRow r = gridPing.Rows[i];
                r.Cells[0].Style.BackColor = r.Cells[0].Style.SelectionBackColor = LatencyChart.ColorOf(i, t);
                SetCell(r, 1, t.Name.Length > 0 ? t.Name : t.Host);
                // An unresolved target shows its error in the IP column, and its remaining cells
                // are not written.
                if (t.Ip == null)
                {
                    SetCell(r, 2, t.Error);
                    continue;
                }
                PingStats s = t.PingSnapshot();
                SetCell(r, 2, t.Ip);
                SetCell(r, 3, s.Sent);
                SetCell(r, 4, s.Recv);
                SetCell(r, 5, s.Sent > 0 ? Fmt.Pct(s.LossPct) : "-");
                r.Cells[5].Style.ForeColor = s.LossPct >= Analyzer.LossBad ? Theme.Down : (s.LossPct >= Analyzer.LossWarn ? Theme.Warn : Theme.Ink);
                SetCell(r, 6, Fmt.Ms(s.Best));
                SetCell(r, 7, s.Recv > 0 ? Fmt.Ms(s.Avg) : "-");
                SetCell(r, 8, Fmt.Ms(s.Worst));
                // A negative Last marks the latest probe as lost. Jitter needs at least two
                // replies before it is shown.
                SetCell(r, 9, s.Sent == 0 ? "-" : (s.Last < 0 ? "perdido" : Fmt.Ms(s.Last)));
                SetCell(r, 10, s.Recv > 1 ? Fmt.Ms(s.Jitter) : "-");
            }
        }

        /// <summary>
        /// Shows the hops of the selected target, or empties the grid when no target is selected.
        /// Timer ticks and selection changes both call it.
        /// </summary>
        void RefreshMtr()
        {
            MtrItem it = cmbMtr.SelectedItem as MtrItem;
            if (it == null)
            {
                SetRows(gridMtr, 0);
                return;
            }
            Target t = it.Target;
            List<Hop> hops = t.VisibleHops();
            SetRows(gridMtr, hops.Count);
            for (int i = 0; i < hops.Count; i++)
            {
                Hop h = hops[i];
                PingStats s = h.Stats;
                DataGridViewRow r = gridMtr.Rows[i];
                SetCell(r, 0, h.Ttl);
                SetCell(r, 1, h.Address == null ? "???" : h.Address.ToString());
                SetCell(r, 2, h.Address == null ? "sem resposta" : h.HostName);
                // The last hop is labelled as the destination when the destination TTL is known.
                // Other hops are classified by address and position.
                SetCell(r, 3, h.Address == null ? "" : (i == hops.Count - 1 && t.DestTtl > 0 ? "destino" : Analyzer.Classify(h.Address, i)));
                SetCell(r, 4, Fmt.Pct(s.LossPct));
                // Loss is shown as a warning from 3% up, but only on hops that have answered at
                // least once.
                r.Cells[4].Style.ForeColor = s.Recv > 0 && s.LossPct >= 3 ? Theme.Warn : Theme.Ink;
                SetCell(r, 5, s.Sent);
                SetCell(r, 6, s.Recv);
                SetCell(r, 7, Fmt.Ms(s.Best));
                SetCell(r, 8, s.Recv > 0 ? Fmt.Ms(s.Avg) : "-");
                SetCell(r, 9, Fmt.Ms(s.Worst));
                SetCell(r, 10, Fmt.Ms(s.Last));
            }
        }

        /// <summary>
        /// Filled once per run. The raw box gets the Wi-Fi interface output, if any, followed by
        /// the IPv4 route table, with line feeds turned into CRLF.
        /// </summary>
        void FillLocal(LocalInfo li)
        {
            foreach (string[] row in li.Rows())
            {
                gridLocal.Rows.Add(row[0], row[1]);
            }
            StringBuilder raw = new StringBuilder();
            if (li.WifiRaw.Length > 0) { raw.Append("Wi-Fi (netsh wlan show interfaces)\r\n").Append(li.WifiRaw.Replace("\n", "\r\n")).Append("\r\n\r\n"); }
            raw.Append("Tabela de rotas IPv4 (route print -4)\r\n").Append(li.RouteTable.Replace("\n", "\r\n"));
            txtLocalRaw.Text = raw.ToString();
            // Fills in the provider only when the user left it empty, removing a leading AS
            // number; for example, "AS64500 Some Telecom" becomes "Some Telecom".
            if (customer.Provider.Length == 0 && li.PublicOrg.Length > 0)
            {
                customer.Provider = System.Text.RegularExpressions.Regex.Replace(li.PublicOrg, @"^AS\d+\s+", "");
            }
        }

        /// <summary>
        /// One row per server, with each query's time or error joined into a detail column. The
        /// failure count is shown against the total, such as 1/4, in red when above zero.
        /// </summary>
        void FillDns(List<DnsServerResult> list)
        {
            foreach (DnsServerResult res in list)
            {
                List<string> detail = new List<string>();
                foreach (DnsQueryResult q in res.Queries)
                {
                    detail.Add(q.Domain + " " + (q.Ok ? Fmt.Ms(q.Ms) + " ms" : "(" + q.Error + ")"));
                }
                int row = gridDns.Rows.Add(res.Server.ToString(), res.Label, Fmt.Ms(res.AvgMs) + " ms",
                    res.Failures + "/" + res.Queries.Count, string.Join(" · ", detail.ToArray()));
                if (res.Failures > 0) { gridDns.Rows[row].Cells[3].Style.ForeColor = Theme.Down; }
            }
        }

        void FillSites(List<SiteResult> list)
        {
            foreach (SiteResult s in list)
            {
                int row = gridSites.Rows.Add(s.Name, s.Host, s.Ip, Fmt.Ms(s.DnsMs) + " ms",
                    Fmt.Ms(s.ConnectMs) + " ms", s.Ok ? "OK" : s.Error);
                gridSites.Rows[row].Cells[5].Style.ForeColor = s.Ok ? Theme.Up : Theme.Down;
            }
        }

        /// <summary>
        /// Reads the customer fields from config. Plan speeds are parsed with the invariant
        /// culture, so "100.5" reads the same in any locale; a failed parse leaves the current
        /// value unchanged.
        /// </summary>
        void LoadCustomer()
        {
            customer.Name = Config.Get(config, "cliente", "");
            customer.Contact = Config.Get(config, "contato", "");
            customer.Address = Config.Get(config, "endereco", "");
            customer.Provider = Config.Get(config, "operadora", "");
            customer.Circuit = Config.Get(config, "circuito", "");
            customer.Protocol = Config.Get(config, "protocolo", "");
            customer.Problem = Config.Get(config, "problema", "");
            double d;
            if (double.TryParse(Config.Get(config, "plano_down", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { customer.PlanDown = d; }
            if (double.TryParse(Config.Get(config, "plano_up", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { customer.PlanUp = d; }
        }

        /// <summary>
        /// Writes the customer fields and saves the whole config, including any option values
        /// already stored in it.
        /// </summary>
        void SaveCustomer()
        {
            config["cliente"] = customer.Name;
            config["contato"] = customer.Contact;
            config["endereco"] = customer.Address;
            config["operadora"] = customer.Provider;
            config["circuito"] = customer.Circuit;
            config["protocolo"] = customer.Protocol;
            config["problema"] = customer.Problem;
            config["plano_down"] = customer.PlanDown.ToString(CultureInfo.InvariantCulture);
            config["plano_up"] = customer.PlanUp.ToString(CultureInfo.InvariantCulture);
            Config.Save(config);
        }

        /// <summary>Linhas "endereço nome" do config; sem a chave, ficam os valores atuais.</summary>
        static string[][] Pairs(string text, string[][] defaults)
        {
            // An empty but present value returns an empty array and replaces the defaults. Each
            // parsed entry becomes a pair of host and name.
            if (text == null) { return defaults; }
            List<string[]> list = new List<string[]>();
            foreach (TargetSpec t in DiagnosisOptions.ParseTargets(text)) { list.Add(new[] { t.Host, t.Name }); }
            return list.ToArray();
        }

        /// <summary>
        /// A folder inside the user's Personal (Documents) special folder. Callers create it before
        /// use.
        /// </summary>
        public static string ReportsFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NT LinkTest"); }
        }

        /// <summary>
        /// Works only on a finished run. A cancelled customer dialog aborts before anything is
        /// saved. On success it saves the customer, writes the reports and opens the HTML file with
        /// its default handler; any error is shown in a message box.
        /// </summary>
        void GenerateReport()
        {
            if (diag == null || !diag.Done) { return; }
            using (CustomerDialog dlg = new CustomerDialog(customer))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
            }
            SaveCustomer();
            try
            {
                string file = SaveReport(ReportsFolder);
                lblStatus.Text = "Relatório salvo em " + file;
                System.Diagnostics.Process.Start(file);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível salvar o relatório: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Re-evaluates findings with the current customer data, so the report and the findings
        /// grid match. Files are named by the start minute, so two runs started in the same minute
        /// overwrite each other's reports. Both files are UTF-8 with a byte-order mark.
        /// </summary>
        string SaveReport(string folder)
        {
            Directory.CreateDirectory(folder);
            findings = Analyzer.Evaluate(diag, customer);
            FillFindings();
            string stamp = "Teste_" + diag.Started.ToString("yyyy-MM-dd_HH-mm");
            string html = Path.Combine(folder, stamp + ".html");
            File.WriteAllText(html, ReportBuilder.ToHtml(diag, customer, findings, Theme.LogoBytes), new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(folder, stamp + ".txt"), ReportBuilder.ToText(diag, customer, findings), new UTF8Encoding(true));
            return html;
        }

        /// <summary>
        /// Evaluates a fresh list for the clipboard text and leaves the findings field and the grid
        /// unchanged.
        /// </summary>
        void CopySummary()
        {
            if (diag == null || !diag.Done) { return; }
            Clipboard.SetText(ReportBuilder.ToText(diag, customer, Analyzer.Evaluate(diag, customer)));
            lblStatus.Text = "Resumo copiado. Cole no e-mail, WhatsApp ou chamado da operadora.";
        }

        /// <summary>
        /// Copies the selected route as text, with a header naming the target, its IP and the
        /// current time.
        /// </summary>
        void CopyMtr()
        {
            MtrItem it = cmbMtr.SelectedItem as MtrItem;
            if (it == null) { return; }
            Clipboard.SetText("Rota (MTR) até " + it.Target.Label + " [" + (it.Target.Ip != null ? it.Target.Ip.ToString() : "") + "] - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "\r\n" + ReportBuilder.MtrText(it.Target));
            lblStatus.Text = "Rota copiada para a área de transferência.";
        }

        void OpenReportsFolder()
        {
            // The folder is created first so Explorer opens it even before any report exists. The
            // path is quoted because it contains spaces.
            Directory.CreateDirectory(ReportsFolder);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + ReportsFolder + "\"");
        }

        /// <summary>
        /// Unattended ending: saves the reports into autoOut, then shows each page in turn and
        /// saves a screenshot named by its page index.
        /// </summary>
        void AutoFinish()
        {
            if (string.IsNullOrEmpty(autoOut)) { return; }
            try
            {
                SaveReport(autoOut);
                // A minimized form is restored before the tabs are captured.
                if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
                // Brings the route grid up to date before its page is captured.
                RefreshMtr();
                for (int i = 0; i < tabs.TabCount; i++)
                {
                    SelectTab(i);
                    // Processes pending messages so the newly selected page is laid out and
                    // painted before it is captured.
                    Application.DoEvents();
                    using (Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        DrawToBitmap(b, new Rectangle(Point.Empty, ClientSize));
                        b.Save(Path.Combine(autoOut, "tela" + i + ".png"), ImageFormat.Png);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is written to erro.txt when the folder allows it. Close still runs,
                // so an unattended run always ends.
                try { File.WriteAllText(Path.Combine(autoOut, "erro.txt"), ex.ToString()); }
                catch { }
            }
            // Reached after success and after a failure alike.
            Close();
        }

        /// <summary>
        /// Combo box entry for one route target. The combo shows the text from ToString, and
        /// RefreshMtr and CopyMtr read Target from the selected entry.
        /// </summary>
        sealed class MtrItem
        {
            public readonly Target Target;
            public MtrItem(Target t) { Target = t; }
            public override string ToString() { return Target.Label + "  [" + (Target.Ip != null ? Target.Ip.ToString() : "") + "]"; }
        }
    }
}
