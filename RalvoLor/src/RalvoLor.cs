/*
 * Runs a single-instance Windows Forms setup that unpacks an embedded extension package into a
 * chosen folder and can then drive Chrome to load it and open login. The form gathers a mode,
 * folder, profile and two options. StartWork checks them and starts a background thread that calls
 * Core.Install, records the result, then hands Chrome work to ReplacementWorkflow through a
 * ChromeAssistant. The worker never touches controls directly: Report and the other updates go
 * through Ui, which posts them to the form's thread. One CancellationTokenSource per run is shared
 * by the Stop button, form closing and the worker. The filesReady flag makes a later run skip
 * extraction and retry only the Chrome steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace RalvoLor {
  public sealed class SetupForm : Form {
    private readonly Panel content = new Panel();
    private readonly Panel sidebar = new Panel();
    private readonly Panel footer = new Panel();
    private readonly TextBox folder = new TextBox();
    private readonly Label headline = new Label();
    private readonly Label subhead = new Label();
    private readonly Label modeHelp = new Label();
    private readonly Label status = new Label();
    private readonly Label detail = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Button primary = new Button();
    private readonly Button stop = new Button();
    private readonly Button browse = new Button();
    private readonly Button copy = new Button();
    private readonly Button openChrome = new Button();
    private readonly Button openFolder = new Button();
    private readonly Button viewLog = new Button();
    private readonly CheckBox assist = new CheckBox();
    private readonly CheckBox remove = new CheckBox();
    private readonly ComboBox profiles = new ComboBox();
    private readonly List<Button> modes = new List<Button>();
    private readonly List<Label> steps = new List<Label>();
    private readonly Font stepRegular = new Font("Segoe UI", 10F);
    private readonly Font stepBold = new Font("Segoe UI", 10F, FontStyle.Bold);
    private readonly object logLock = new object();
    /// <summary>
    /// Created fresh by each StartWork; Stop and a close during a run cancel it, and its token
    /// reaches Core.Install, the assistant and the workflow.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Rebound by StartWork to the current Chrome path, profile and folder before each worker
    /// starts.
    /// </summary>
    private readonly ReplacementSession replacement = new ReplacementSession();
    /// <summary>
    /// Holds one of the five mode button names; ChooseMode changes it only while no run is active.
    /// </summary>
    private string mode = "Automatic";
    private string chrome = string.Empty;
    private string profile = "Default";
    private bool busy;
    /// <summary>
    /// Set on the worker thread once Core.Install succeeds and never cleared here, so later runs
    /// skip extraction and validation, and SetBusy keeps the folder, browse and mode controls
    /// locked.
    /// </summary>
    private bool filesReady;
    /// <summary>
    /// Set when the user closes during a run; the worker's finally block closes the form after
    /// re-enabling controls.
    /// </summary>
    private bool closePending;
    /// <summary>
    /// Once true, the primary button closes the form instead of starting work.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Used with lastPercent to drop repeated reports; StartWork resets both so the first report of
    /// a new run always passes.
    /// </summary>
    private string lastMessage = string.Empty;
    private int lastPercent = -1;

    public SetupForm() {
      Text = "Maha Marathi Hybrid Typing";
      Font = new Font("Segoe UI", 9.5F);
      ForeColor = Ink;
      BackColor = Color.White;
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(980, 680);
      MinimumSize = new Size(996, 620);
      StartPosition = FormStartPosition.CenterScreen;
      // If icon extraction fails, the form keeps its default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

      sidebar.SetBounds(0, 0, 234, 680);
      sidebar.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
      sidebar.BackColor = Navy;
      Controls.Add(sidebar);
      AddText(sidebar, "MISANEX", 26, 29, 185, 36, 17F, Color.White, true);
      AddText(sidebar, "MARATHI\nTYPING", 26, 104, 184, 88, 26F, Color.White, true);
      AddText(sidebar, "WINDOWS SETUP · 1.5.82", 28, 199, 185, 24, 8.5F, Color.FromArgb(170, 193, 235), false);
      string[] stepNames = new string[] { "01   Prepare files", "02   Replace old copies", "03   Load and verify", "04   Open activation" };
      // Step labels sit 48 px apart (y = 288, 336, 384, 432); only the first starts bold, and
      // Report restyles them later.
      for (int i = 0; i < stepNames.Length; i++) steps.Add(AddText(sidebar, stepNames[i], 26, 288 + i * 48, 194, 34, 10F, Color.FromArgb(159, 179, 214), i == 0));
      Label tagline = AddText(sidebar, "TYPE  ·  LEARN  ·  PRINT\nMarathi v1.5.82", 28, 595, 185, 45, 9F, Color.FromArgb(170, 193, 235), false);
      tagline.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

      content.SetBounds(234, 0, 746, 596);
      content.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      content.AutoScroll = true;
      // The content panel scrolls once it is resized below 710×576.
      content.AutoScrollMinSize = new Size(710, 576);
      Controls.Add(content);
      headline.Text = "Set up your typing";
      headline.Font = new Font("Segoe UI", 23F, FontStyle.Bold);
      headline.SetBounds(32, 29, 680, 47);
      headline.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      content.Controls.Add(headline);
      subhead.Text = "Install the extension, connect Chrome, then sign in to activate.";
      subhead.ForeColor = Muted;
      subhead.SetBounds(34, 82, 675, 28);
      content.Controls.Add(subhead);

      string[] modeNames = new string[] { "Automatic", "Update", "Repair", "Clean reinstall", "Portable" };
      for (int mi = 0; mi < modeNames.Length; mi++) {
        Button b = new Button(); StyleButton(b, false); b.Text = modeNames[mi];
        // Buttons sit at x = 34, 166, 298, 430, 562, and the Tag carries the mode name that
        // ChooseMode receives.
        b.SetBounds(34 + mi * 132, 129, 123, 34); b.Tag = modeNames[mi]; b.Font=new Font("Segoe UI",9F);
        b.Click += delegate(object sender, EventArgs e) { ChooseMode((string)((Button)sender).Tag); };
        modes.Add(b); content.Controls.Add(b);
      }
      modeHelp.SetBounds(35, 174, 672, 33); modeHelp.ForeColor = Muted; modeHelp.Font=new Font("Segoe UI",9F); content.Controls.Add(modeHelp);
      AddText(content, "EXTENSION FOLDER", 35, 217, 300, 21, 8.5F, Muted, true);
      folder.SetBounds(35, 244, 562, 29); folder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; folder.BorderStyle=BorderStyle.FixedSingle; folder.Font=new Font("Segoe UI",10F);
      content.Controls.Add(folder);
      StyleButton(browse, false); browse.Text = "Browse…";
      browse.SetBounds(607, 241, 99, 33); browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      // The dialog opens at the current folder text, which changes only when the user confirms
      // with OK.
      browse.Click += delegate {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
          dialog.Description = "Choose the extension folder, or its new empty location.";
          dialog.SelectedPath = folder.Text;
          dialog.ShowNewFolderButton = true;
          if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }
      };
      content.Controls.Add(browse);
      AddText(content, "CHROME PROFILE", 35, 292, 155, 23, 8.5F, Muted, true);
      profiles.DropDownStyle=ComboBoxStyle.DropDownList; profiles.SetBounds(191, 288, 222, 29); content.Controls.Add(profiles);
      assist.Text = "Assist Chrome setup automatically"; assist.Checked=true; assist.SetBounds(35, 331, 640, 25); content.Controls.Add(assist);
      remove.Text = "Replace only existing Maha Marathi Keyboard copies in this profile"; remove.Checked=true; remove.SetBounds(35, 362, 665, 25); remove.Font=new Font("Segoe UI",9F); content.Controls.Add(remove);
      AddText(content, "Save form work first. Replacement may clear keyboard settings; sign in again.", 35, 397, 665, 25, 9F, Muted, false);
      status.Text = "Ready to install"; status.Font=new Font("Segoe UI",13F,FontStyle.Bold); status.SetBounds(35, 435, 668, 30); status.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; content.Controls.Add(status);
      bar.SetBounds(36, 476, 669, 8); bar.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; bar.Style=ProgressBarStyle.Continuous; content.Controls.Add(bar);
      detail.Text = "Full Marathi dictionary included. Internet needed only for login."; detail.ForeColor=Muted; detail.SetBounds(35,498,671,68); detail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; content.Controls.Add(detail);

      footer.SetBounds(234, 596, 746, 84); footer.Anchor=AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; footer.BackColor=Color.FromArgb(245,248,253); Controls.Add(footer);
      // The doubled ampersand shows one literal '&', since a single one would mark a keyboard
      // mnemonic.
      StyleButton(primary, true); primary.Text="Install && activate"; primary.SetBounds(527,22,181,41); primary.Anchor=AnchorStyles.Top|AnchorStyles.Right;
      primary.Click += delegate { if (finished) Close(); else StartWork(); }; footer.Controls.Add(primary);
      StyleButton(stop, false); stop.Text = "Stop"; stop.SetBounds(425,22,91,41); stop.Anchor=AnchorStyles.Top|AnchorStyles.Right; stop.Enabled=false;
      // Cancelling only signals the token; the worker stops when its current step next checks it.
      stop.Click += delegate { if (cancellation != null) cancellation.Cancel(); stop.Enabled=false; detail.Text="Stopping after the current safe step…"; }; footer.Controls.Add(stop);
      Button[] supports = new Button[] { copy, openChrome, openFolder, viewLog };
      string[] supportNames = new string[] { "Copy path", "Chrome", "Folder", "Details" };
      for (int si=0; si<supports.Length; si++) { StyleButton(supports[si],false); supports[si].Text=supportNames[si]; supports[si].SetBounds(34+si*91,25,84,34); supports[si].Font=new Font("Segoe UI",8.5F); footer.Controls.Add(supports[si]); }
      copy.Click += delegate { try { Clipboard.SetText(folder.Text); detail.Text="Folder path copied. Paste it into Chrome's Select Folder dialog."; } catch(Exception ex){detail.Text=ex.Message;} };
      // A folder that does not exist yet falls back to its parent directory; if neither exists,
      // nothing opens.
      openFolder.Click += delegate { try { string target = Directory.Exists(folder.Text) ? folder.Text : Path.GetDirectoryName(folder.Text); if (Directory.Exists(target)) Process.Start("explorer.exe", ChromeAssistant.Quote(target)); } catch(Exception ex){detail.Text=ex.Message;} };
      openChrome.Click += delegate { LaunchChrome("chrome://extensions/"); };
      viewLog.Click += delegate { try { if (File.Exists(Product.LogFile)) Process.Start("notepad.exe", ChromeAssistant.Quote(Product.LogFile)); else MessageBox.Show(this,"No install log yet. Start setup to create one.","Setup details"); } catch(Exception ex){detail.Text=ex.Message;} };

      // Profile choices start with the last-used profile, then "Default", then every Chrome
      // user-data directory name that passes ValidProfile. Distinct keeps the first occurrence of
      // each, and if enumeration fails only the first two remain.
      folder.Text = Product.SavedTarget(); chrome = ChromeData.FindChrome(); profile = ChromeData.LastProfile();
      List<string> names = new List<string>(); names.Add(profile); names.Add("Default");
      try { names.AddRange(Directory.EnumerateDirectories(ChromeData.UserData).Select(Path.GetFileName).Where(ChromeData.ValidProfile)); } catch { }
      profiles.Items.AddRange(names.Distinct().ToArray()); profiles.SelectedItem=profile;
      // Sets the mode help text and selection styling, and refills the folder from the saved
      // target.
      ChooseMode("Automatic");
      // Once shown, the minimum and actual sizes are clamped to the screen's working area less 24
      // px. For example, with a 1280×680 area the height limit is 656, so a taller window shrinks
      // to 656 and is recentred.
      Shown += delegate {
        Rectangle area = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width - 24), Math.Min(MinimumSize.Height, area.Height - 24));
        if (Width > area.Width - 24 || Height > area.Height - 24) {
          Size = new Size(Math.Min(Width, area.Width - 24), Math.Min(Height, area.Height - 24));
          Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        }
      };
      // Closing during a run is refused and turned into a cancellation; the worker closes the form
      // itself when it finishes.
      FormClosing += delegate(object sender, FormClosingEventArgs e) {
        if (busy) { e.Cancel=true; closePending=true; if(cancellation!=null) cancellation.Cancel(); detail.Text="Stopping safely before closing…"; }
      };
    }
    private static readonly Color Navy = Color.FromArgb(17,35,69);
    private static readonly Color Blue = Color.FromArgb(39,88,219);
    private static readonly Color Ink = Color.FromArgb(31,45,69);
    private static readonly Color Muted = Color.FromArgb(99,113,135);
    private static readonly Color Line = Color.FromArgb(222,228,238);

    /// <summary>
    /// Returns the label so callers can keep it, as the step list and tagline do.
    /// </summary>
    private static Label AddText(Control parent, string text, int x, int y, int w, int h, float size, Color color, bool bold) {
      Label l = new Label(); l.Text=text; l.ForeColor=color; l.Font=new Font("Segoe UI", size, bold?FontStyle.Bold:FontStyle.Regular); l.AutoEllipsis=false;
      l.SetBounds(x, y, w, h); parent.Controls.Add(l); return l;
    }
    /// <summary>
    /// A selected button is filled blue with white text and no border; an unselected one is white
    /// with a one-pixel border.
    /// </summary>
    private static void StyleButton(Button b, bool selected) {
      b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderSize=selected?0:1; b.FlatAppearance.BorderColor=Line; b.BackColor=selected?Blue:Color.White; b.ForeColor=selected?Color.White:Ink; b.Cursor=Cursors.Hand; b.UseVisualStyleBackColor=false;
    }
    /// <summary>
    /// Ignored while a run is active. Portable points the folder at
    /// Documents\Marathi-Portable\extension, and every other mode resets it to the saved target, so
    /// switching mode discards a typed path.
    /// </summary>
    private void ChooseMode(string chosen) {
      if (busy) return; mode=chosen;
      foreach(Button b in modes) StyleButton(b,(string)b.Tag==chosen);
      Dictionary<string,string> text=new Dictionary<string,string>();
      text["Automatic"]="Update older keyboard, then install extension 1.5.82.";
      text["Update"]="Use the existing MISANEX folder; replacement removes its old Chrome registration.";
      text["Repair"]="Restore the complete release in a known installation folder.";
      text["Clean reinstall"]="Replace only Maha Marathi Hybrid copies in the selected profile.";
      text["Portable"]="Prepare your chosen folder without recording a Windows installation location.";
      modeHelp.Text=text[chosen];
      if(chosen=="Portable") folder.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Marathi-Portable","extension"); else folder.Text=Product.SavedTarget();
    }
    /// <summary>
    /// Errors, including a missing Chrome path, are shown in a message box rather than thrown.
    /// Chrome starts directly (no shell) with the selected profile and the URL in a new tab.
    /// </summary>
    private void LaunchChrome(string url) {
      try {
        if (String.IsNullOrEmpty(chrome)) throw new IOException("Google Chrome was not found. Open Chrome and go to chrome://extensions.");
        string selected = profiles.SelectedItem as string ?? "Default";
        ProcessStartInfo info = new ProcessStartInfo(chrome, "--profile-directory=" + ChromeAssistant.Quote(selected) + " --new-tab " + ChromeAssistant.Quote(url));
        info.UseShellExecute=false; Process.Start(info);
      } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Open Chrome"); }
    }
    /// <summary>
    /// Posts the action to the form's thread without waiting. It drops the action if the form is
    /// disposed or has no handle, and also if the handle disappears between the check and
    /// BeginInvoke.
    /// </summary>
    private void Ui(Action action) { if(!IsDisposed && IsHandleCreated) { try { BeginInvoke(action); } catch (InvalidOperationException) { } } }
    /// <summary>
    /// The lock serialises appends from the UI and worker threads; any logging failure is ignored.
    /// </summary>
    private void WriteLog(string message) {
      try { lock(logLock) { Directory.CreateDirectory(Product.Home); File.AppendAllText(Product.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine); } } catch { }
    }
    /// <summary>
    /// Called from the worker thread. It skips exact repeats and logs only when the message
    /// changes. The bar never moves backwards and is clamped to 0–100. The sidebar step is 0 below
    /// 40, 1 below 58, 2 below 95, else 3; for example, 50 makes step 1 bold and steps 0–1 white.
    /// </summary>
    private void Report(int percent, string message) {
      if (percent == lastPercent && message == lastMessage) return;
      lastPercent=percent;
      if (message != lastMessage) WriteLog(message); lastMessage=message;
      Ui(delegate {
        bar.Value=Math.Max(bar.Value, Math.Max(0,Math.Min(100,percent)));
        status.Text=message;
        int active = percent < 40 ? 0 : percent < 58 ? 1 : percent < 95 ? 2 : 3;
        for (int i=0;i<steps.Count; i++) { steps[i].ForeColor=i<=active?Color.White:Color.FromArgb(159,179,214); steps[i].Font=i==active?stepBold:stepRegular; }
      });
    }
    /// <summary>
    /// Copy path stays enabled in every state; the folder, browse and mode controls remain locked
    /// after files are prepared.
    /// </summary>
    private void SetBusy(bool value) {
      busy=value; primary.Enabled=!value; stop.Enabled=value; folder.Enabled=!value && !filesReady; browse.Enabled=!value && !filesReady; profiles.Enabled=!value; assist.Enabled=!value; remove.Enabled=!value;
      foreach(Button b in modes) b.Enabled=!value && !filesReady;
      openChrome.Enabled=!value; openFolder.Enabled=!value; copy.Enabled=true;
    }
    /// <summary>
    /// Before the first successful install, the folder is normalised and checked against the mode
    /// and saved target; any failure is shown in the status area and no worker starts. Chrome is
    /// required only when automatic assistance is on.
    /// </summary>
    private void StartWork() {
      if (busy) return;
      string chosen;
      try { chosen=Core.NormalizeTarget(folder.Text); if(!filesReady) Core.ValidateMode(chosen, mode, Product.SavedTarget()); }
      catch(Exception ex) { status.Text="Check the folder"; detail.Text=ex.Message; return; }
      folder.Text=chosen;
      profile=profiles.SelectedItem as string ?? "Default";
      bool auto=assist.Checked; bool replace=remove.Checked;
      if(auto && String.IsNullOrEmpty(chrome)) { status.Text="Google Chrome was not found"; detail.Text="Open Chrome once, then restart setup; or uncheck automatic assistance to prepare files only."; return; }
      // Clears deduplication state and the bar, because Report never lowers the bar on its own.
      lastPercent=-1; lastMessage=String.Empty; bar.Value=0;
      replacement.Bind(chrome, profile, chosen); cancellation=new CancellationTokenSource(); SetBusy(true);
      detail.Text="Keep the Chrome setup window available. Setup replaces MISANEX copies in the selected profile.";
      Thread worker = new Thread(delegate() {
        try {
          if (!filesReady) {
            Report(3,"Checking and preparing the extension");
            using(Stream package = Assembly.GetExecutingAssembly().GetManifestResourceStream("extension.zip")) {
              if(package==null) throw new IOException("Embedded extension package is missing.");
              // Install progress p (0–100) becomes 4 + p·34/100 in integer arithmetic: 0→4, 50→21,
              // 100→38. This keeps extraction below 40, so the sidebar stays on the first step.
              InstallResult result = Core.Install(package, chosen, mode, Product.SavedTarget(), delegate(int p, string m) { Report(4+p*34/100,m); }, cancellation.Token);
              filesReady=true;
              // A failure to record the location is only logged, because the files are already in
              // place.
              try { Core.Remember(result,mode); } catch(Exception ex) { WriteLog("Could not record the location: " + ex.Message); }
              WriteLog("Files ready: " + result.Target);
              // An empty Backup string means no backup was made.
              if(result.Backup!=String.Empty) WriteLog("Backup: " + result.Backup);
            }
          }
          // Without assistance, the user is told to load the folder manually, and assist is
          // re-checked so the retry button runs the Chrome steps. The finally block still restores
          // the controls.
          if(!auto) {
            Ui(delegate { headline.Text="Your files are ready"; status.Text="Finish loading in Chrome"; detail.Text="Chrome → chrome://extensions → Developer mode → Load unpacked. Select the folder shown above. Login opens after loading."; primary.Text="Retry Chrome"; assist.Checked=true; });
            return;
          }
          // Stops before any Chrome work if cancellation arrived during extraction.
          cancellation.Token.ThrowIfCancellationRequested();
          ChromeAssistant assistant=new ChromeAssistant(chrome,profile,chosen, Report,cancellation.Token, WriteLog, replacement);
          // The replace flag passes the user's choice to replace existing copies in the selected
          // profile.
          ReplacementWorkflow.Run(assistant,replacement,replace,cancellation.Token);
          Report(100,"Extension installed · sign in to activate");
          Ui(delegate { finished=true; headline.Text="Your typing is ready"; subhead.Text="Chrome has confirmed the extension at the selected folder."; detail.Text="MISANEX login was opened. Sign in with your account to check premium activation. Keep the extension folder in place."; primary.Text="Finish"; });
        } catch(OperationCanceledException) {
          WriteLog("Stopped by user.");
          Ui(delegate { status.Text="Setup stopped"; detail.Text=filesReady?"Files are ready. Retry Chrome when ready, or load the folder manually.":"Stopped before the next step. Existing files are retained or backed up."; primary.Text=filesReady?"Retry Chrome":"Install && activate"; });
        } catch(Exception ex) {
          WriteLog("Action required: " + ex.GetType().Name + ": " + ex.Message);
          Ui(delegate { headline.Text=filesReady?"One step needs attention":"Let's finish setup"; status.Text=filesReady?"Files ready · Chrome setup incomplete":"Installation did not complete"; detail.Text=ex.Message; primary.Text=filesReady?"Retry Chrome":"Try again"; });
        } finally {
          // Runs on every exit path, so controls are always re-enabled and a pending close happens
          // only after the work ends.
          Ui(delegate { SetBusy(false); if(closePending) Close(); });
        }
      });
      // As a background thread, the worker does not keep the process alive once the form has
      // closed.
      worker.IsBackground=true; worker.SetApartmentState(ApartmentState.STA); worker.Start();
    }
  }

  /// <summary>
  /// A named mutex in the session-local namespace allows one running copy per session. WaitOne(0)
  /// does not block, and an abandoned mutex counts as owned. The mutex is released only if this
  /// process acquired it, and startup exceptions are shown in a message box.
  /// </summary>
  internal static class Program {
    [STAThread]
    private static void Main() {
      using (Mutex mutex=new Mutex(false,"Local\\MISANEX_MarathiTyping")) {
        bool owned=false; try { try { owned=mutex.WaitOne(0); } catch(AbandonedMutexException) { owned=true; } if(!owned) { MessageBox.Show("Another RalvoLor is already running.","RalvoLor"); return; } Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm()); } catch(Exception ex) { MessageBox.Show("Setup could not start: " + ex.Message,"RalvoLor"); } finally { if(owned) mutex.ReleaseMutex(); }
      }
    }
  }
}
