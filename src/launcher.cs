/*
 * Runs a Windows Forms launcher that installs and patches the game client, starts it, and keeps
 * saved accounts for an optional Easy Login hand-over. The constructor loads preferences and
 * settings, picks an install folder and builds the controls. On first show it probes the server,
 * loads the feed, asks for a folder if none is known, and then runs UpdateGame. UpdateGame holds
 * an exclusive lock file in the folder while it fetches the manifest, plans the files and installs
 * them, and it sets ready only on success. StartGame needs ready and, on the Easy Login page,
 * passes the selected account to the client through a pipe and stores the characters it sends
 * back. Build can run again after a settings change, so state such as release, ready and
 * activePage lives in fields and is reapplied to the new controls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;

namespace ArchlordLauncher
{
    internal class Launcher : Form
    {
        /// <summary>
        /// The native handle exists once the base call returns, so WindowChrome.Apply runs after
        /// it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            WindowChrome.Apply(this);
        }
        /// <summary>
        /// Shown in the footer next to the client patch number.
        /// </summary>
        const string LauncherVersion = "2.6";
        /// <summary>
        /// Palette shared by Build, DrawAccount, the tiles and both dialogs; panel is also the
        /// account list background.
        /// </summary>
        private readonly Color background = Color.FromArgb(21, 23, 23);
        private readonly Color panel = Color.FromArgb(29, 33, 32);
        private readonly Color accent = Color.FromArgb(112, 177, 153);
        private readonly Color muted = Color.FromArgb(169, 177, 172);
        /// <summary>
        /// One client serves the feed, manifest and downloads, and is disposed in FormClosed.
        /// </summary>
        private readonly HttpClient http = Core.Client();
        /// <summary>
        /// Holds language, folder, display options, the minimize flag and saved accounts; it is
        /// saved through LauncherData after each change.
        /// </summary>
        private Preferences preferences;
        private Settings settings;
        /// <summary>
        /// Starts empty so the link buttons work before the feed arrives; LoadFeed replaces it.
        /// </summary>
        private LauncherFeed feed = new LauncherFeed();
        /// <summary>
        /// The feed and manifest are resolved against this base, and its host is the probe target
        /// when GameHost is blank.
        /// </summary>
        private Uri origin;
        private Label status, transfer, versions, server, selectedName;
        private Button play, check, repair, cancel;
        private ListBox accounts;
        private TextBox search;
        private FlowLayoutPanel news;
        private AccentProgress progress;
        private ComboBox slots;
        /// <summary>
        /// Exists only while UpdateGame runs, so the Cancel button and close handler check it for
        /// null before signalling.
        /// </summary>
        private CancellationTokenSource cancellation;
        private System.Windows.Forms.Timer serverTimer;
        /// <summary>
        /// busy is set for the length of UpdateGame and blocks closing, Settings and a second
        /// update; ready gates Play and is set only when the install checks out.
        /// </summary>
        private bool busy, ready;
        /// <summary>
        /// Last client started here; the one it replaces is disposed unless that client's hand-over
        /// is still in handovers.
        /// </summary>
        private Process game;
        private readonly HashSet<Process> handovers = new HashSet<Process>();
        /// <summary>
        /// Last manifest fetched; Build and RenderNews read its patch number for the footer and the
        /// fallback news entry.
        /// </summary>
        private Release release;
        private string folder;
        /// <summary>
        /// Open with FileShare.None only during an update, so the Settings dialog or another
        /// launcher cannot open the same lock file meanwhile.
        /// </summary>
        private FileStream installLock;
        private Panel gamePage, easyPage;
        private Button gameTab, easyTab;
        /// <summary>
        /// Either "game" or "easy"; it survives Build so a rebuild restores the page, and StartGame
        /// uses it to decide whether to send an account.
        /// </summary>
        private string activePage = "game";
        private FlowLayoutPanel characterTiles;
        private readonly HashSet<string> characterRequests = new HashSet<string>();
        /// <summary>
        /// Only the exact value "de" selects German; any other language value gives English. Text
        /// is fixed when a control is built, so a change shows after Build.
        /// </summary>
        string T(string en, string de) { return preferences.Language == "de" ? de : en; }
        /// <summary>
        /// An exception from the constructor, such as an unreadable settings file, ends in a
        /// message box instead of an unhandled crash.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new Launcher()); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Archlord Origins"); }
        }
        public Launcher()
        {
            // Loaded first because the folder choice below and every T call read it.
            preferences = LauncherData.Load();
            settings = new Settings { BaseUrl = "https://203.0.113.10/Temporary_Listen_Addresses/archlord/" };
            // An optional launcher-settings.json beside the exe replaces these settings.
            string settingsFile = Path.Combine(Application.StartupPath, "launcher-settings.json"); if (File.Exists(settingsFile)) settings = Core.Json().Deserialize<Settings>(File.ReadAllText(settingsFile));
            // Computed after the optional settings file, so an override of BaseUrl takes effect.
            origin = Core.BaseUri(settings.BaseUrl);
            string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArchlordLauncher", "install-path.txt");
            // Folder order: the saved preference, then the text of the legacy install-path.txt,
            // then ArchlordGame under LocalApplicationData.
            folder = !string.IsNullOrWhiteSpace(preferences.Folder) ? preferences.Folder : File.Exists(legacy) ? File.ReadAllText(legacy) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArchlordGame");
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "Archlord Origin Launcher"; Font = new Font("Segoe UI", 10); BackColor = background; ForeColor = Color.WhiteSmoke;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1080, 740); MinimumSize = new Size(950, 700);
            Build();
            // The awaits run in sequence, so the update starts only after the probe and feed
            // finish. A folder prompt appears only if neither the preference nor the legacy file
            // gave one; cancelling it leaves a hint and skips the update.
            Shown += async delegate { await CheckServer(); await LoadFeed(); if (string.IsNullOrWhiteSpace(preferences.Folder) && !File.Exists(legacy)) { using (FolderBrowserDialog choose=new FolderBrowserDialog{SelectedPath=folder,Description=T("Choose where to install Archlord Origins.","Installationsordner für Archlord Origins auswählen.")}) if(choose.ShowDialog(this)!=DialogResult.OK){status.Text=T("Choose a game folder in Settings to install.","Zum Installieren einen Spielordner in Einstellungen wählen.");return;}else{folder=choose.SelectedPath;preferences.Folder=folder;LauncherData.Save(preferences);}} await UpdateGame(false); };
            // Reprobes every 30 seconds; the Windows Forms timer ticks on the UI thread, so
            // CheckServer can touch controls.
            serverTimer = new System.Windows.Forms.Timer { Interval = 30000 }; serverTimer.Tick += async delegate { await CheckServer(); }; serverTimer.Start();
            // Closing during an update is refused and the update is cancelled; once its finally
            // clears busy, a second close goes through.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; if (cancellation != null) cancellation.Cancel(); status.Text = T("Cancelling... close again when complete.", "Vorgang wird beendet. Danach erneut schliessen."); } };
            FormClosed += delegate { serverTimer.Dispose(); http.Dispose(); if (game != null) game.Dispose(); };
        }
        /// <summary>
        /// UseMnemonic is off so an ampersand in account names or feed text is shown, not turned
        /// into an access key.
        /// </summary>
        private Label Label(string text, int size = 10, Color? color = null)
        {
            return new Label { Text = text, ForeColor = color ?? ForeColor, Font = new Font("Segoe UI", size), UseMnemonic = false, AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        }
        /// <summary>
        /// Primary buttons use the same green that SwitchPage gives the active tab. Async lambdas
        /// passed as action become fire-and-forget, so each caller handles its own errors or
        /// guards.
        /// </summary>
        private Button Button(string text, Action action, bool primary = false)
        {
            var b = new SoftButton { Text = text, AutoSize = false, Height = 38, Width = 150, FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(0, 91, 78) : Color.FromArgb(35, 48, 43), ForeColor = ForeColor, Cursor = Cursors.Hand, Margin = new Padding(4) };
            b.FlatAppearance.BorderColor = Color.FromArgb(61, 100, 82);
            b.Click += delegate { action(); };
            return b;
        }
        private Panel Panel() { return new SoftPanel { BackColor = panel, Padding = new Padding(20), Margin = new Padding(7), Dock = DockStyle.Fill }; }
        private TextBox Input() { return new TextBox { BackColor = Color.FromArgb(23, 23, 26), ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle, Width = 240 }; }
        /// <summary>
        /// Both pages sit in one container and only visibility changes. The tiles are rebuilt on
        /// entering Easy Login because the selection may have changed while the page was hidden.
        /// </summary>
        private void SwitchPage(string page)
        {
            activePage = page;
            gamePage.Visible = page == "game";
            easyPage.Visible = page == "easy";
            gameTab.BackColor = page == "game" ? Color.FromArgb(0, 91, 78) : Color.FromArgb(35, 48, 43);
            easyTab.BackColor = page == "easy" ? Color.FromArgb(0, 91, 78) : Color.FromArgb(35, 48, 43);
            if (page == "easy") RenderCharacterTiles();
        }
        /// <summary>
        /// A blank URL from the feed or settings shows a coming-soon note instead of opening
        /// anything.
        /// </summary>
        private void FeatureLink(string label, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                MessageBox.Show(this, label + T(" is coming soon.", " wird später verfügbar sein."), "Archlord Origins");
            else OpenLink(url);
        }

        /// <summary>
        /// Creates every control from scratch, so it can run again after Settings to apply a new
        /// language. All control fields are replaced, and the end of the method reapplies field
        /// state. Shell rows: header 82 px, content fills, launch bar 125 px, footer 24 px.
        /// </summary>
        private void Build()
        {
            // Old controls are disposed before clearing so their handles and fonts are released on
            // a rebuild.
            foreach (Control child in Controls.Cast<Control>().ToArray()) child.Dispose();
            Controls.Clear();
            TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 82)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 125)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            Controls.Add(shell);
            // Header columns: brand 255 px, navigation fills, server status 190 px.
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 255)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            top.Controls.Add(new BrandMark { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 22, 6) }, 0, 0);
            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            gameTab = Button(T("Game", "Spiel"), delegate { SwitchPage("game"); }, false); gameTab.Width = 95; nav.Controls.Add(gameTab);
            easyTab = Button("Easy Login", delegate { SwitchPage("easy"); }, false); easyTab.Width = 120; nav.Controls.Add(easyTab);
            Button settingsButton = Button(T("Settings","Einstellungen"), ShowSettings, false); settingsButton.Width = 130; nav.Controls.Add(settingsButton);
            top.Controls.Add(nav, 1, 0);
            server = Label(T("● Checking server...", "● Server wird geprüft..."), 10, muted); server.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            top.Controls.Add(server, 2, 0); shell.Controls.Add(top, 0, 0);

            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = background };
            shell.Controls.Add(content, 0, 1);
            gamePage = new Panel { Dock = DockStyle.Fill, BackColor = background };
            easyPage = new Panel { Dock = DockStyle.Fill, BackColor = background };
            content.Controls.Add(gamePage); content.Controls.Add(easyPage);

            TableLayoutPanel mainLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0)};
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent,62));mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent,38));
            gamePage.Controls.Add(mainLayout);
            OriginsHero hero = new OriginsHero { Dock = DockStyle.Fill, Margin=new Padding(0) };
            mainLayout.Controls.Add(hero,0,0);
            // Placed at a fixed point inside the hero, not docked, so the buttons float over the
            // artwork.
            FlowLayoutPanel heroActions = new FlowLayoutPanel { Location = new Point(12, 28), Size = new Size(195, 210), FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = background }; hero.Controls.Add(heroActions);
            Button home=Button("Homepage ↗", delegate { FeatureLink("Homepage", HomeUrl()); }, false); home.Width=180; heroActions.Controls.Add(home);
            Button donate=Button("Donate ↗", delegate { FeatureLink("Donate", feed.DonationUrl); }, false); donate.Width=180; heroActions.Controls.Add(donate);
            Button vote=Button("Vote ↗", delegate { FeatureLink("Vote", feed.VoteUrl); }, false); vote.Width=180; heroActions.Controls.Add(vote);
            Button register=Button(T("Create Account ↗","Account erstellen ↗"),delegate{FeatureLink(T("Account registration","Account-Erstellung"),RegisterUrl());},false); register.Width=180; heroActions.Controls.Add(register);

            Panel newsPanel = Panel(); mainLayout.Controls.Add(newsPanel,0,1);
            Label newsHeader=Label(T("News & Patch Notes","Neuigkeiten & Patch Notes"),16); newsHeader.Dock=DockStyle.Top; newsPanel.Controls.Add(newsHeader);
            // BringToFront makes the fill dock apply after the header's top dock, and the 40 px
            // top padding adds space below the header.
            news=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(0, 40, 0, 0)};
            newsPanel.Controls.Add(news); news.BringToFront();

            TableLayoutPanel authPage = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; authPage.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310)); authPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); easyPage.Controls.Add(authPage);
            Panel accountPanel = Panel(); authPage.Controls.Add(accountPanel, 0, 0);
            // Account column rows: title 38, search 34, list fills, add button 44, edit and remove
            // 42.
            TableLayoutPanel aside = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 }; aside.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); aside.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); aside.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); aside.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); aside.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            accountPanel.Controls.Add(aside); aside.Controls.Add(Label("Easy Login", 17), 0, 0);
            search = Input(); search.Dock = DockStyle.Fill; search.AccessibleName = T("Search accounts", "Accounts suchen"); search.TextChanged += delegate { RenderAccounts(); }; aside.Controls.Add(search, 0, 1);
            // Owner-drawn rows of 63 px fit DrawAccount's name line at +7 and description line at
            // +32, each 24 px high.
            accounts = new ListBox { Dock = DockStyle.Fill, BackColor = panel, ForeColor = ForeColor, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 63 };
            accounts.DrawItem += new DrawItemEventHandler(DrawAccount);
            // The hidden slots combo mirrors the account: Slot -1 to 2 maps to index 0 to 3, and
            // no selection resets it to index 0. Because Slot already matches, the combo handler
            // does not save again. Then the tiles are redrawn and the sync hint is set.
            accounts.SelectedIndexChanged += delegate { SavedAccount account = accounts.SelectedItem as SavedAccount; slots.SelectedIndex = account == null ? 0 : account.Slot + 1; selectedName.Text = account == null ? T("Choose an account", "Account wählen") : account.Name; RenderCharacterTiles(); if (account != null) LoadCharacters(account); };
            aside.Controls.Add(accounts, 0, 2);
            Button add = Button(T("+ Add account", "+ Account hinzufügen"), delegate { EditAccount(null); }); add.Dock = DockStyle.Fill; aside.Controls.Add(add, 0, 3);
            FlowLayoutPanel asideActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button edit = Button(T("Edit", "Bearbeiten"), delegate { SavedAccount account = accounts.SelectedItem as SavedAccount; if (account != null) EditAccount(account); }); edit.Width = 114; asideActions.Controls.Add(edit);
            // Only the saved entry is removed from preferences; the list and tiles are refreshed
            // so nothing still shows it.
            Button removeAccount = Button(T("Remove", "Entfernen"), delegate { SavedAccount account = accounts.SelectedItem as SavedAccount; if (account != null && MessageBox.Show(T("Remove this saved account? Your game account will not be deleted.", "Gespeicherten Account entfernen? Der Spielaccount wird nicht gelöscht."), "Easy Login", MessageBoxButtons.YesNo) == DialogResult.Yes) { preferences.Accounts.Remove(account); LauncherData.Save(preferences); RenderAccounts(); RenderCharacterTiles(); } }); removeAccount.Width = 114; asideActions.Controls.Add(removeAccount);aside.Controls.Add(asideActions, 0, 4);

            Panel characterPanel = Panel(); authPage.Controls.Add(characterPanel, 1, 0);
            selectedName = Label(T("Choose an account", "Account wählen"), 17); selectedName.Dock = DockStyle.Top; characterPanel.Controls.Add(selectedName);
            // Never shown; it is the single path through which tiles and the "Choose in game" link
            // change the account's Slot.
            slots = new ComboBox { Visible = false };
            slots.Items.AddRange(new object[] { "Manual", "Left", "Middle", "Right" }); slots.SelectedIndex = 0;
            // Index 0 stores Slot -1 and index 3 stores Slot 2. Saving only when the value differs
            // keeps the programmatic sync on selection from writing the file.
            slots.SelectedIndexChanged += delegate { SavedAccount account = accounts.SelectedItem as SavedAccount; if (account != null && account.Slot != slots.SelectedIndex - 1) { account.Slot = slots.SelectedIndex - 1; LauncherData.Save(preferences); RenderCharacterTiles(); } };
            characterPanel.Controls.Add(slots);
            // The tiles are rebuilt on every resize so their width follows the panel.
            characterTiles = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0, 55, 0, 0) }; characterPanel.Controls.Add(characterTiles); characterTiles.BringToFront(); characterTiles.SizeChanged += delegate { RenderCharacterTiles(); };

            Panel launchPanel = Panel();
            TableLayoutPanel launchLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            // The progress area takes the remaining width; the action buttons keep 545 px.
            launchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); launchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 545));
            launchPanel.Controls.Add(launchLayout);
            TableLayoutPanel progressArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            progressArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); progressArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            status = Label(T("Checking for updates...", "Suche nach Updates..."), 11); status.AutoSize = false; status.Dock = DockStyle.Fill; progressArea.Controls.Add(status, 0, 0);
            transfer = Label("", 9, muted); transfer.Dock = DockStyle.Fill; progressArea.Controls.Add(transfer, 0, 1);
            progress = new AccentProgress { Dock = DockStyle.Fill, Height = 12, Margin = new Padding(0, 3, 10, 7) }; progressArea.Controls.Add(progress, 0, 2);
            launchLayout.Controls.Add(progressArea, 0, 0);
            FlowLayoutPanel launchActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
            check = Button(T("Check for updates", "Nach Updates suchen"), async delegate { await UpdateGame(false); }); check.Width = 155; launchActions.Controls.Add(check);
            // Repair asks first and then runs UpdateGame with fullRepair set.
            repair = Button(T("Repair", "Reparieren"), async delegate { if (MessageBox.Show(T("Verify all game files? This may take several minutes.", "Alle Spieldateien prüfen? Das kann einige Minuten dauern."), T("Repair", "Reparieren"), MessageBoxButtons.YesNo) == DialogResult.Yes) await UpdateGame(true); }); repair.Width = 95; launchActions.Controls.Add(repair);
            cancel = Button(T("Cancel", "Abbrechen"), delegate { if (cancellation != null) cancellation.Cancel(); }); cancel.Width = 90; launchActions.Controls.Add(cancel);
            play = Button(T("▶ PLAY", "▶ SPIEL STARTEN"), async delegate { await StartGame(); }, true); play.Width = 174; play.Height = 52; launchActions.Controls.Add(play);
            launchLayout.Controls.Add(launchActions, 1, 0);
            shell.Controls.Add(launchPanel, 0, 2);
            // Placeholder until a manifest is known; the line after the render calls fills in the
            // number.
            versions = Label(T("Client —  ·  Launcher ", "Client —  ·  Launcher ") + LauncherVersion, 9, muted);
            shell.Controls.Add(versions, 0, 3);
            // Reapplies page, lists, news and button state from fields after a rebuild.
            SwitchPage(activePage); RenderAccounts(); RenderCharacterTiles(); RenderNews(); RefreshButtons();
            if (release != null) versions.Text = "Client 1." + release.PatchNumber + "  ·  Launcher " + LauncherVersion;
            // The new status label starts with the checking text, so a finished update's messages
            // and the full bar are restored here.
            if (ready) { status.Text = T("Your game is up to date", "Dein Spiel ist aktuell"); transfer.Text = T("No new patches available.", "Keine neuen Patches verfügbar."); progress.Value = 100; }
        }
        /// <summary>
        /// Index is -1 when the list is empty. The selected row gets a darker fill and the accent
        /// border, the name is cut with an ellipsis, and a blank description shows a generic label.
        /// </summary>
        private void DrawAccount(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return; SavedAccount account = (SavedAccount)accounts.Items[e.Index]; bool selected=(e.State&DrawItemState.Selected)!=0;
            using(SolidBrush b=new SolidBrush(selected? Color.FromArgb(31,61,50):panel)) e.Graphics.FillRectangle(b,e.Bounds);
            using(Pen p=new Pen(selected?accent:Color.FromArgb(57,72,63))) e.Graphics.DrawRectangle(p,e.Bounds.X+1,e.Bounds.Y+1,e.Bounds.Width-3,e.Bounds.Height-3);
            using(Font nameFont=new Font("Segoe UI",11,FontStyle.Bold)) TextRenderer.DrawText(e.Graphics,account.Name,nameFont,new Rectangle(e.Bounds.X+12,e.Bounds.Y+7,e.Bounds.Width-24,24),ForeColor,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
            using(SolidBrush mutedText=new SolidBrush(muted)) e.Graphics.DrawString(string.IsNullOrWhiteSpace(account.Description)?T("Saved account","Gespeicherter Account"):account.Description,Font,mutedText,new RectangleF(e.Bounds.X+12,e.Bounds.Y+32,e.Bounds.Width-20,24));
        }

        /// <summary>
        /// Returns early if called before Build created the panel or combo. Old tiles are disposed
        /// and three new ones plus a link are added on each call.
        /// </summary>
        private void RenderCharacterTiles()
        {
            if (characterTiles == null || slots == null) return;
            foreach (Control child in characterTiles.Controls.Cast<Control>().ToArray()) child.Dispose();
            var account = accounts.SelectedItem as SavedAccount;
            for (int position = 0; position < 3; position++)
            {
                // Maps on-screen position to slot: position 0 shows slot 1, position 1 slot 0,
                // position 2 slot 2.
                int slot = new[]{1,0,2}[position];
                // A null Characters array counts as empty; the first preview whose Slot matches is
                // used.
                var preview = account == null ? null : (account.Characters ?? new CharacterPreview[0]).FirstOrDefault(c=>c.Slot==slot);
                string label = position==0?T("Left","Links"):position==1?T("Middle","Mitte"):T("Right","Rechts");
                // Width is a third of the panel minus 28 px, at least 110; for a 700 px panel,
                // (700 - 28) / 3 = 224. Before the first sync every tile of a selected account is
                // enabled; afterwards only slots holding a character are.
                var tile = new CharacterTile { Width=Math.Max(110,(characterTiles.ClientSize.Width-28)/3), Height=180, Margin=new Padding(2), Font=new Font("Segoe UI",9,FontStyle.Bold), SlotLabel=label, Portrait=preview==null?"":preview.Portrait, CharacterName=preview==null?"":preview.Name, Level=preview==null?0:preview.Level, Selected=account!=null&&account.Slot==slot, Enabled=account!=null&&(!account.CharacterDataLoaded||preview!=null), AccessibleName=preview==null?label:preview.Name+", Level "+preview.Level
                };
                // Setting the combo runs its handler, which saves Slot and rebuilds the tiles,
                // disposing this one.
                tile.Click += delegate { if(account==null)return; slots.SelectedIndex=slot+1; };
                characterTiles.Controls.Add(tile);
            }
            // Index 0 stores Slot -1, leaving the character choice to the game.
            var chooser=new LinkLabel{Text=T("Choose in game","Im Spiel wählen"),LinkColor=accent,AutoSize=true,Margin=new Padding(4,4,8,0)};
            chooser.LinkClicked+=delegate{slots.SelectedIndex=0;};characterTiles.Controls.Add(chooser);
        }
        /// <summary>
        /// Fetches nothing; it only adds a hint while no character data exists, since data arrives
        /// from the login hand-over in StartGame.
        /// </summary>
        private Task LoadCharacters(SavedAccount account)
        {
            if(!account.CharacterDataLoaded)selectedName.Text=account.Name+T(" · sync after login"," · Daten nach Anmeldung");
            return Task.FromResult(0);
        }

        /// <summary>
        /// Keeps the selection by Id across the refill. The filter is a case-insensitive substring
        /// of Name, so an empty search shows all accounts; if the selected one is filtered out,
        /// nothing stays selected.
        /// </summary>
        private void RenderAccounts()
        {
            if (accounts == null) return; string id = accounts.SelectedItem is SavedAccount ? ((SavedAccount)accounts.SelectedItem).Id : null;
            accounts.Items.Clear(); foreach (SavedAccount account in preferences.Accounts.Where(a => a.Name.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0)) accounts.Items.Add(account);
            for (int i = 0; i < accounts.Items.Count; i++) if (((SavedAccount)accounts.Items[i]).Id == id) accounts.SelectedIndex = i;
        }
        /// <summary>
        /// A null account adds a new entry. The password box never shows the stored value.
        /// </summary>
        private void EditAccount(SavedAccount account)
        {
            using (Form form = new Form { Text = T("Easy Login account", "Easy-Login-Account"), ClientSize = new Size(410, 270), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, BackColor = background, ForeColor = ForeColor, Font = Font, MaximizeBox = false, MinimizeBox = false })
            {
                form.Shown += delegate { WindowChrome.Apply(form); };
                TextBox name = Input(); name.SetBounds(22, 42, 360, 27); name.Text = account==null?"":account.Name; name.MaxLength = 16;
                TextBox password = Input(); password.SetBounds(22, 108, 360, 27); password.UseSystemPasswordChar = true; password.MaxLength = 16;
                TextBox desc = Input(); desc.SetBounds(22, 174, 360, 27); desc.Text = account==null?"":account.Description; desc.MaxLength = 50;
                Label[] labels = { Label(T("Account name","Accountname")), Label(account==null?T("Password","Passwort"):T("Password (leave empty to keep)","Passwort (leer = beibehalten)")), Label(T("Character label (optional)","Charakterbeschreibung (optional)")) };
                for (int i = 0; i < labels.Length; i++) { labels[i].Location = new Point(22, 14+i*66); form.Controls.Add(labels[i]); }
                form.Controls.AddRange(new Control[] { name, password, desc });
                Button save = Button(T("Save","Speichern"), delegate {
                    // The name needs 1 to 16 letters, digits or underscores, and a new account
                    // needs a password. Every password character must be 33 to 126, so "my pass"
                    // fails on its space (32).
                    if (!Regex.IsMatch(name.Text, "^[A-Za-z0-9_]{1,16}$") || (account == null && password.Text.Length == 0) || password.Text.Any(c=>c<33||c>126)) { MessageBox.Show(form, T("Check the account name and password.","Accountname und Passwort prüfen.")); return; }
                    SavedAccount target = account ?? new SavedAccount();
                    // On edit an empty password keeps the stored one; a typed password is passed
                    // through LauncherData.Protect before storing.
                    target.Name = name.Text; target.Description = desc.Text; if (password.Text.Length > 0) target.Password = LauncherData.Protect(password.Text); if (account == null) preferences.Accounts.Add(target);
                    // Any save clears character data, so after an edit all tiles are enabled again
                    // until the next login sync.
                    target.CharacterDataLoaded=false;target.Characters=new CharacterPreview[0];characterRequests.Remove(target.Id);
                    LauncherData.Save(preferences); form.DialogResult = DialogResult.OK;
                });
                save.Location = new Point(232, 220); form.Controls.Add(save); form.AcceptButton = save;
                // The typed password is cleared once the dialog closes, and the list is refreshed
                // whether or not Save was used.
                form.ShowDialog(this); password.Clear(); RenderAccounts();
            }
        }
        /// <summary>
        /// A non-blank feed value wins over settings; RegisterUrl below uses the same order.
        /// </summary>
        private string HomeUrl()
        {
            if (!string.IsNullOrWhiteSpace(feed.HomepageUrl)) return feed.HomepageUrl;
            return settings.HomepageUrl;
        }

        private string RegisterUrl()
        {
            if (!string.IsNullOrWhiteSpace(feed.RegistrationUrl)) return feed.RegistrationUrl;
            return settings.RegistrationUrl;
        }

        /// <summary>
        /// Errors from LauncherData.Open are shown to the user instead of escaping a click handler.
        /// </summary>
        private void OpenLink(string url)
        {
            try
            {
                // The homepage wording appears for any blank URL, including news titles without
                // one.
                if (string.IsNullOrWhiteSpace(url)) { MessageBox.Show(this,T("The homepage is coming soon. This link is ready to be configured.","Die Homepage ist noch in Vorbereitung. Der Link kann später hinterlegt werden.")); return; }
                LauncherData.Open(url);
            }
            catch(Exception ex) { MessageBox.Show(this, ex.Message); }
        }
        /// <summary>
        /// Runs on first show. A 5-second timeout bounds the request; non-success replies, bodies
        /// over 256 KiB and any exception leave the current feed as it is. A null result becomes an
        /// empty feed.
        /// </summary>
        private async Task LoadFeed()
        {
            try
            {
                using (var timeout=new CancellationTokenSource(5000))
                using(var response=await http.GetAsync(new Uri(origin, "launcher-feed.json"),timeout.Token)) {
                    if(!response.IsSuccessStatusCode)return;var body=await response.Content.ReadAsStringAsync();if(body.Length>256*1024)return;feed=Core.Json().Deserialize<LauncherFeed>(body)??new LauncherFeed();RenderNews();
                }
            }
            catch {}
        }
        /// <summary>
        /// Shows at most 15 entries. With no entries it shows one placeholder named after the
        /// patch, or "Origins" before any manifest.
        /// </summary>
        private void RenderNews()
        {
            if (news == null) return;
            news.Controls.Clear();
            var items = feed.News ?? new NewsEntry[0];
            if (items.Length == 0) items = new[] { new NewsEntry { Title = release == null ? "Origins" : "Patch 1." + release.PatchNumber, Summary = T("Patch notes will appear here.", "Patch Notes erscheinen hier.") } };
            foreach (var item in items.Take(15))
            {
                var title = new LinkLabel { Text = item.Title, LinkColor = accent, VisitedLinkColor = accent, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin=new Padding(0,8,0,3) };
                // Each link keeps its own entry's URL.
                string url = item.Url; title.LinkClicked += delegate { OpenLink(url); }; news.Controls.Add(title);
                // Summaries wrap at the client width minus 400, at least 250; at 1080 px they wrap
                // at 680.
                var body = Label(item.Summary, 10, muted); body.MaximumSize = new Size(Math.Max(250, ClientSize.Width - 400), 0); news.Controls.Add(body);
            }
        }
        /// <summary>
        /// Returns false if the connection takes over 3 seconds or throws. On timeout the using
        /// block disposes the client, dropping the pending attempt.
        /// </summary>
        private async Task<bool> Probe(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Task connection = client.ConnectAsync(string.IsNullOrWhiteSpace(settings.GameHost)?origin.Host:settings.GameHost,port);
                    if (await Task.WhenAny(connection, Task.Delay(3000)) != connection) return false;
                    await connection; return client.Connected;
                }
            }
            catch { return false; }
        }
        private async Task CheckServer()
        {
            // Both ports are probed in parallel, and the server counts as online only if both
            // accept.
            bool[] results = await Task.WhenAll(Probe(settings.LoginPort), Probe(settings.GamePort));
            // The form may have closed during the probes, and its labels are then disposed.
            if (IsDisposed) return;
            bool online = results.All(v => v);
            server.Text = online?T("● Server online","● Server online") : T("● Server offline","● Server offline");
            server.ForeColor = online?Color.FromArgb(114,207,134):Color.FromArgb(226,140,146);
        }
        /// <summary>
        /// True if the client started here is alive or any process named alefclient exists, so
        /// clients started elsewhere count too.
        /// </summary>
        private bool Running()
        {
            return game != null && !game.HasExited || Process.GetProcessesByName("alefclient").Length > 0;
        }
        /// <summary>
        /// Returns before Build has created the buttons. Play needs ready and no update; Cancel is
        /// shown only during one.
        /// </summary>
        private void RefreshButtons()
        {
            if (play == null) return;
            check.Enabled = repair.Enabled = !busy; play.Enabled = !busy && ready; cancel.Enabled = busy; cancel.Visible = busy;
        }
        /// <summary>
        /// Order: refuse if already busy or a client runs, take the folder lock, fetch the
        /// manifest, plan on a worker thread, recheck for a running client, install, then save
        /// display options and the folder.
        /// </summary>
        private async Task UpdateGame(bool fullRepair)
        {
            if (busy) return;
            // With a client running nothing is patched. ready is derived from the folder instead:
            // an installed release, alefclient.exe present and no incomplete marker, so Play can
            // start further clients.
            if (Running())
            {
                Release installed = Core.Installed(folder); ready = installed != null && File.Exists(Path.Combine(folder,"alefclient.exe")) && !File.Exists(Path.Combine(folder,".launcher-incomplete"));
                if (installed != null) versions.Text = "Client 1." + installed.PatchNumber + "  ·  Launcher " + LauncherVersion;
                status.Text = T("Game running. Additional clients can be started.","Spiel läuft. Weitere Clients können gestartet werden.");transfer.Text=T("Close all clients before patching or repairing.","Vor Patch oder Reparatur alle Clients schliessen.");RefreshButtons();return;
            }
            // busy is set before the first await so repeated clicks return early.
            busy = true; ready = false; RefreshButtons(); cancellation = new CancellationTokenSource(); progress.Value = 0; transfer.Text = "";
            // Progress is created on the UI thread, so reports run there. Messages starting with
            // "Lade " are downloads: the first five characters are replaced by localized text.
            // Reports after busy is cleared are dropped.
            var reporter = new Progress<UpdateProgress>(p => { if (!busy) return; status.Text = p.Message.StartsWith("Lade ") ? T("Downloading ","Lade ") + p.Message.Substring(5) : T("Verifying files...","Dateien werden geprüft...");
                // The bar shows Done * 100 / Total capped at 100; 30 MB of 120 MB gives 25. A zero
                // Total shows 0.
                progress.Value = p.Total <= 0 ? 0 : (int)Math.Min(100, p.Done * 100d / p.Total);
                // Sizes are in MiB: 31457280 bytes shows as 30.0.
                transfer.Text = p.Message.StartsWith("Lade ") ? string.Format("{0:0.0} / {1:0.0} MB", p.Done / 1048576d, p.Total / 1048576d) : ""; });
            // Cancellation, HTTP failures and other errors each set the status text; the finally
            // block releases the lock and token and clears busy.
            try
            {
                // A drive root is refused: "C:\" trimmed to "C:" equals its root trimmed the same
                // way.
                folder=Path.GetFullPath(folder);Core.NoLinks(folder);if(folder.TrimEnd('\\').Equals(Path.GetPathRoot(folder).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new Exception(T("Choose a separate game folder.","Eigenen Spielordner auswählen."));
                // A folder with entries but no .launcher-lock is refused, so updates write only
                // into empty folders or earlier installs. The lock is then opened with
                // FileShare.None and held until finally.
                if(Directory.Exists(folder)&&Directory.EnumerateFileSystemEntries(folder).Any()&&!File.Exists(Path.Combine(folder,".launcher-lock")))throw new Exception(T("Choose an empty folder or an existing launcher installation.","Leeren Ordner oder bestehende Launcher-Installation wählen."));Directory.CreateDirectory(folder);var lockPath=Path.Combine(folder,".launcher-lock");Core.NoLinks(lockPath);installLock=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                status.Text = T("Checking patch version...", "Patchversion wird geprüft..."); release = await Core.Manifest(http, origin, cancellation.Token); versions.Text = "Client 1." + release.PatchNumber + "  ·  Launcher " + LauncherVersion;
                // fullRepair is passed to Core.Plan, which returns the files that Core.Install
                // then fetches; planning may take a while, hence Task.Run.
                var files = await Task.Run(() => Core.Plan(release, folder, cancellation.Token, reporter, fullRepair));
                // Checked again because a client may have started while the plan was built.
                if (Running()) throw new Exception(T("The game is running.", "Das Spiel läuft."));
                await Core.Install(http, origin, release, files, folder, cancellation.Token, reporter);
                // Display options chosen while the client was missing or the folder changed are
                // written now.
                if (preferences.Display != null) preferences.Display.Write(folder);
                // The folder is saved only after a successful install.
                preferences.Folder = folder; LauncherData.Save(preferences);
                // The message tells a full repair apart from an empty plan and a patch that
                // installed files.
                ready = true; progress.Value = 100; status.Text = T("Your game is up to date", "Dein Spiel ist aktuell"); transfer.Text = fullRepair ? T("Full file verification completed.", "Vollständige Dateiprüfung abgeschlossen.") : (files.Count==0?T("No new patches available.","Keine neuen Patches verfügbar."):T("Patch installed successfully.","Patch erfolgreich installiert.")); RenderNews();
            }
            catch (OperationCanceledException) { status.Text = T("Cancelled. Check for updates to continue.","Abgebrochen. Erneut nach Updates suchen."); }
            catch (HttpRequestException) { status.Text = T("Download service unavailable. Please try again.","Downloaddienst nicht erreichbar. Bitte erneut versuchen."); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { if(installLock!=null){installLock.Dispose();installLock=null;} cancellation.Dispose(); cancellation = null; busy = false; RefreshButtons(); }
        }
        /// <summary>
        /// Only the Easy Login page sends an account; on the Game page the client starts for manual
        /// login even if one is selected.
        /// </summary>
        private SavedAccount LaunchAccount()
        {
            return activePage == "easy" ? accounts.SelectedItem as SavedAccount : null;
        }
        /// <summary>
        /// Starting does not need the lock, so several clients can run side by side.
        /// </summary>
        private async Task StartGame()
        {
            LoginPipe pipe=null;
            try
            {
                // The incomplete marker is rechecked because files may have changed since ready
                // was set.
                if (!ready || File.Exists(Path.Combine(folder, ".launcher-incomplete"))) throw new Exception(T("Finish the update first.", "Zuerst das Update abschliessen."));
                string configPath = Path.Combine(folder, "OriginsEasyLogin.json");var account=LaunchAccount();
                // Easy Login needs OriginsEasyLogin.json from the newer patch. The pipe configures
                // the start info before launch, and UseShellExecute is false for that.
                if(account!=null&&!File.Exists(configPath))throw new Exception(T("Easy Login requires the new client patch. Deselect the account to log in manually.","Easy Login benötigt den neuen Client-Patch. Account abwählen, um manuell einzuloggen."));ProcessStartInfo psi = new ProcessStartInfo(Core.Target(folder, "alefclient.exe", true)) { WorkingDirectory = folder, UseShellExecute = false };if(account!=null){pipe=new LoginPipe();pipe.Configure(psi);}
                // The replaced client is disposed here unless its hand-over is still running; that
                // hand-over's finally disposes it instead.
                Process previous=game; game = Process.Start(psi); if(previous!=null&&!handovers.Contains(previous))previous.Dispose(); status.Text = T("Game started.", "Spiel gestartet."); if(preferences.Minimize)WindowState=FormWindowState.Minimized;
                // Ownership of the pipe passes to Send here, and pipe is cleared so the catch
                // below never disposes it. The callback stores the characters and saves them, but
                // only refreshes the view if the form is still open and the same account is still
                // selected. A client replaced by a later start is disposed once its hand-over ends.
                if(pipe!=null){var active=pipe;pipe=null;Process started=game;handovers.Add(started);try{await active.Send(started,account,characters=>{account.Characters=characters;account.CharacterDataLoaded=true;LauncherData.Save(preferences);if(!IsDisposed&&accounts.SelectedItem==account){selectedName.Text=account.Name;RenderCharacterTiles();accounts.Invalidate();}});}finally{handovers.Remove(started);if(game!=started)started.Dispose();}}
            }
            catch (Exception ex) { if(pipe!=null)pipe.Dispose(); MessageBox.Show(this, ex.Message, "Archlord Origins"); }
        }

        /// <summary>
        /// Refused during an update. The dialog writes display settings straight into an unchanged
        /// installed folder, otherwise only into preferences.
        /// </summary>
        private void ShowSettings()
        {
            if (busy) { MessageBox.Show(T("Wait for the update to finish.","Bitte das Update abwarten.")); return; }
            using (Form form = new Form { Text = T("Settings","Einstellungen"), ClientSize = new Size(530, 555), BackColor = background, ForeColor = ForeColor, Font = Font, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                form.Shown += delegate { WindowChrome.Apply(form); };
                ComboBox lang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; lang.Items.AddRange(new object[]{"English","Deutsch"}); lang.SelectedIndex = preferences.Language=="de"?1:0;
                TextBox path = Input(); path.Text = folder; path.ReadOnly = true;
                Button browse = Button("…", delegate { using(FolderBrowserDialog f=new FolderBrowserDialog{SelectedPath=path.Text,Description=T("Game installation folder","Spielordner")}) if(f.ShowDialog(form)==DialogResult.OK) path.Text=f.SelectedPath; }); browse.Width=38;
                // Saved options win; otherwise they are read from the folder, and any failure
                // falls back to defaults.
                DisplayOptions options; try { options = preferences.Display ?? DisplayOptions.Read(folder); } catch { options = new DisplayOptions(); }
                ComboBox res = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; res.Items.AddRange(new object[]{"1024 x 768","1280 x 720","1280 x 800","1280 x 1024","1366 x 768","1440 x 900","1600 x 900","1680 x 1050","1920 x 1080","1920 x 1200","2560 x 1440","3840 x 2160"});
                // An unlisted current resolution is appended so it stays selected.
                string current=options.Width+" x "+options.Height;if(!res.Items.Contains(current))res.Items.Add(current);res.SelectedItem=current;
                CheckBox win = new CheckBox { Text = T("Windowed mode","Fenstermodus"), Checked = options.Windowed, AutoSize=true }; CheckBox minimize=new CheckBox{Text=T("Minimize launcher after game start","Launcher nach Spielstart minimieren"),Checked=preferences.Minimize,AutoSize=true};
                ComboBox[] quality = new ComboBox[4]; int[] currentQuality = {options.TexWorld, options.TexObject, options.TexCharacter, options.TexEffect};
                // Index is value + 1: -1 is "Keep current", 0 High, 1 Medium, 2 Low.
                for(int i=0;i<4;i++){quality[i]=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};quality[i].Items.AddRange(new object[]{T("Keep current","Beibehalten"),T("High","Hoch"),T("Medium","Mittel"),T("Low","Niedrig")});quality[i].SelectedIndex=currentQuality[i]+1;}
                string[] titles={T("Launcher language","Launcher-Sprache"),T("Installation folder","Installationsordner"),T("Resolution","Auflösung"),T("World textures","Welttexturen"),T("Object textures","Objekttexturen"),T("Character textures","Charaktertexturen"),T("Effect textures","Effekttexturen")};Control[] controls={lang,path,res,quality[0],quality[1],quality[2],quality[3]};
                // Row i sits at y = 20 + i * 49; the path box is narrowed to 225 px so the browse
                // button fits at x 466 on the folder row.
                for(int i=0;i<controls.Length;i++){Label l=Label(titles[i]);l.Location=new Point(20,20+i*49);form.Controls.Add(l);controls[i].SetBounds(235,18+i*49,270,28);form.Controls.Add(controls[i]);}path.Width=225;browse.Location=new Point(466,64);form.Controls.Add(browse);
                win.Location=new Point(22,370);minimize.Location=new Point(22,405);form.Controls.Add(win);form.Controls.Add(minimize);
                Label gameLanguage=Label(T("Game language: English · additional languages planned.","Spielsprache: Englisch · weitere Sprachen geplant."),9,muted);gameLanguage.Location=new Point(22,445);form.Controls.Add(gameLanguage);
                // moved is an exact string comparison. "1920 x 1080" splits into "1920 " and "
                // 1080", which int.Parse accepts. Validate and parse errors reach the message box
                // below.
                Button save = Button(T("Save","Speichern"), delegate { try { bool moved = folder != path.Text; if (Running()) throw new Exception(T("Close the game before changing settings.","Vor dem Ändern der Einstellungen das Spiel schliessen.")); var parts = ((string)res.SelectedItem).Split('x'); DisplayOptions value=new DisplayOptions{Width=int.Parse(parts[0]),Height=int.Parse(parts[1]),Windowed=win.Checked,TexWorld=quality[0].SelectedIndex-1,TexObject=quality[1].SelectedIndex-1,TexCharacter=quality[2].SelectedIndex-1,TexEffect=quality[3].SelectedIndex-1};value.Validate();
                 // Only for an unchanged folder with an installed client; the exclusive lock makes
                 // this fail while an update holds it.
                 if(!moved&&File.Exists(Path.Combine(folder,"alefclient.exe"))){string lockPath=Path.Combine(folder,".launcher-lock");Core.NoLinks(lockPath);using(FileStream displayLock=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))value.Write(folder);}
                    // A new folder clears ready, so Play stays off until an update runs there.
                    preferences.Language=lang.SelectedIndex==1?"de":"en";preferences.Minimize=minimize.Checked;preferences.Display=value;folder=path.Text;preferences.Folder=folder;LauncherData.Save(preferences);if(moved)ready=false;form.DialogResult=DialogResult.OK; }
                catch (Exception ex) { MessageBox.Show(form, ex.Message); } });
                save.Location = new Point(355, 495); form.Controls.Add(save); form.AcceptButton = save;
                // OK rebuilds every control so a new language applies, then reprobes the server
                // without awaiting it.
                if (form.ShowDialog(this)==DialogResult.OK) { Build(); CheckServer();}
            }
        }
    }
}
