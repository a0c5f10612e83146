/*
 * Three windows are defined here. FormCcMap shows the CC functions from AxeFxData.CcFunctions in a
 * grid and lets the user type a CC number for each one into host.Link.Map. It saves settings and
 * redraws the grid after every change, and it can send test values or copy bypass and X/Y CC
 * numbers from the connected unit's current preset. FormMidiLog adds a timestamped line to a text
 * box for each MidiLog event from the link and stops listening when the window closes.
 * FormSetlistGuide turns the fixed GuideLine list from Content into colored, formatted text in a
 * read-only RichTextBox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

//
// FormCcMap - the CC-number assignments for the I/O > CTRL page
//
namespace MidiControl
{
public class FormCcMap : Form {
	readonly IAxeFxHost host;
	/// <summary>
	/// True only while Fill rebuilds the rows, so Grid_CellEndEdit ignores any events the rebuild
	/// itself raises.
	/// </summary>
	bool filling;
	/// <summary>
	/// These indices must match the order of the Columns.Add calls in the constructor, because
	/// handlers and Fill address cells by them.
	/// </summary>
	const int ColName = 0, ColGroup = 1, ColDefault = 2, ColCC = 3, ColOn = 4, ColOff = 5, ColNote = 6;
	readonly DataGridView grid = new DataGridView();
	readonly ComboBox groupBox = new ComboBox();
	readonly Label labelStatus = new Label();
	/// <summary>
	/// The functions behind the visible rows, in row order. The handlers look up a function by row
	/// index in this list, so it is replaced every time the rows are rebuilt.
	/// </summary>
	List<CcFunction> shown = new List<CcFunction>();

	public FormCcMap (IAxeFxHost host) {
		this.host = host;
		Ui.DialogDefaults(this, "CC Map - MIDI CC assignments (I/O > CTRL)", 900, 640, true);
		MinimumSize = new Size(760, 420);

		Ui.Label(this, "Show:", 12, 15, Ui.Bold, null);
		groupBox.DropDownStyle = ComboBoxStyle.DropDownList;
		groupBox.Location = new Point(56, 12);
		groupBox.Size = new Size(200, 21);
		groupBox.Items.Add("All functions");
		// Item 0 stays "All functions" and each distinct group name follows it. Fill treats index
		// 0 as "no filter" and any other index as a group name.
		foreach (string group in AxeFxData.CcFunctions.Select(f => f.Group).Distinct())
			    groupBox.Items.Add(group);
		groupBox.SelectedIndex = 0;
		groupBox.SelectedIndexChanged += (s, e) => Fill();
		Controls.Add(groupBox);

		// The channel is read once, when the window is built, so this label does not follow later
		// channel changes.
		Ui.Label(this, "Type the CC# your unit uses (blank = NONE). Channel: " + host.Link.MidiChannel + ".", 270, 15, null, null);

		grid.Location = new Point(12, 42);
		grid.Size = new Size(876, 520);
		grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		grid.AllowUserToAddRows = false;
		grid.AllowUserToDeleteRows = false;
		grid.AllowUserToResizeRows = false;
		grid.RowHeadersVisible = false;
		grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
		grid.BackgroundColor = Color.White;
		grid.Columns.Add("name", "Function");
		grid.Columns.Add("group", "Group");
		grid.Columns.Add("def", "Factory CC#");
		grid.Columns.Add("cc", "Your CC#");
		// Neither button column is bound to data: the "127" column sends 127 and the "0" column
		// sends 0 through Grid_CellContentClick.
		grid.Columns.Add(new DataGridViewButtonColumn { Name = "on", HeaderText = "Test", Text = "127", UseColumnTextForButtonValue = true, Width = 50 });
		grid.Columns.Add(new DataGridViewButtonColumn { Name = "off", HeaderText = "", Text = "0", UseColumnTextForButtonValue = true, Width = 50 });
		grid.Columns.Add("note", "");
		grid.Columns[ColName].Width = 250;
		grid.Columns[ColGroup].Width = 140;
		grid.Columns[ColDefault].Width = 80;
		grid.Columns[ColCC].Width = 80;
		grid.Columns[ColNote].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
		// Only the Your CC# column accepts typing; every other column is display-only.
		for (int i = 0; i < grid.Columns.Count; i++)
			    grid.Columns[i].ReadOnly = (i != ColCC);
		grid.Columns[ColCC].DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 220);
		grid.Columns[ColCC].DefaultCellStyle.Font = Ui.Bold;
		grid.ColumnHeadersDefaultCellStyle.Font = Ui.Bold;
		grid.CellEndEdit += Grid_CellEndEdit;
		grid.CellContentClick += Grid_CellContentClick;
		Controls.Add(grid);

		labelStatus.Location = new Point(12, 568);
		labelStatus.Size = new Size(876, 20);
		labelStatus.ForeColor = Ui.Message;
		labelStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		Controls.Add(labelStatus);

		// Asks for confirmation, then resets the map, saves the settings and redraws the grid so
		// every row shows its factory value again.
		var bReset = Ui.Button(this, "Reset All to Factory Defaults", 12, 600, 220, delegate {
			if (MessageBox.Show(this, "Set every CC# back to the factory default?", "CC Map", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
			host.Link.Map.ResetToDefaults();
			host.SaveSettings();
			Fill();
			labelStatus.Text = "All CC numbers reset to the factory defaults.";
		}, 24);
		bReset.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		var bRead = Ui.Button(this, "Read Block CCs From Unit", 242, 600, 220, delegate { ReadFromUnit(); }, 24);
		bRead.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		var bClose = Ui.Button(this, "Close", 768, 600, 120, delegate { Close(); }, 24);
		bClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		CancelButton = bClose;
		ButtonStyler.ApplyToTextButtons(this);
		// The first fill runs only after every column exists, because Fill adds rows with seven
		// values.
		Fill();
	}

	/// <summary>
	/// Rebuilds the grid from scratch and replaces shown with the functions in the selected group.
	/// Each row reads its current CC from the map, where -1 means none and shows as blank. A change
	/// to one function can create or remove conflicts on other rows, so the handlers call this
	/// method after each change rather than updating a single row.
	/// </summary>
	void Fill () {
		filling = true;
		// A null group means no filter, so every function is shown.
		string group = groupBox.SelectedIndex > 0 ? (string)groupBox.SelectedItem : null;
		shown = AxeFxData.CcFunctions.Where(f => group == null || f.Group == group).ToList();
		grid.Rows.Clear();
		foreach (CcFunction f in shown) {
			int cc = host.Link.Map.Get(f.Key);
			int row = grid.Rows.Add(new object[] {
				f.Name,
				f.Group,
				f.DefaultCC > 0 ? f.DefaultCC.ToString() : "-",
				cc >= 0 ? cc.ToString() : "",
				null,
				null,
				Note(f)
			});
			// Colors a CC blue when it differs from the factory value. A function with no factory
			// CC (DefaultCC of 0 or less) counts as unchanged when it is unset (-1). For example,
			// DefaultCC 34 with a map value of 35 is blue, and DefaultCC 0 with -1 is not.
			if (cc != (f.DefaultCC > 0 ? f.DefaultCC : -1))
				    grid.Rows[row].Cells[ColCC].Style.ForeColor = Color.FromArgb(40, 100, 200);
		}
		filling = false;
	}

	/// <summary>
	/// Builds the text for the last column. A conflict with other functions' CC numbers takes
	/// priority over the fixed hints; after that the key checks run in order and the first match
	/// wins, and an empty string means no note.
	/// </summary>
	string Note (CcFunction f) {
		List<CcFunction> dup = host.Link.Map.Conflicts(f.Key);
		if (dup.Count > 0) return "Same CC as: " + string.Join(", ", dup.Select(x => x.Name));
		if (f.Key == "tempo") return "Any value is a tap";
		if (f.Key.StartsWith("volume")) return "Saves the preset!";
		if (f.Key == "sceneSelect") return "Value = scene - 1";
		if (f.Key.StartsWith("xy.")) return "127 = X, 0 = Y";
		return "";
	}

	void Grid_CellEndEdit (object sender, DataGridViewCellEventArgs e) {
		// Events raised while Fill is rebuilding the rows are ignored, as are edits outside the CC
		// column.
		if (filling || e.RowIndex < 0 || e.ColumnIndex != ColCC) return;
		CcFunction f = shown[e.RowIndex];
		// A cleared cell gives a null or empty value, which becomes "" here; surrounding spaces
		// are trimmed, so " 64 " is read as 64.
		string text = (Convert.ToString(grid.Rows[e.RowIndex].Cells[ColCC].Value) ?? "").Trim();
		int cc;
		// A blank entry or "none" in any letter case clears the assignment (-1).
		if (text.Length == 0 || text.Equals("none", StringComparison.OrdinalIgnoreCase))
			    cc = -1;
		else if (!int.TryParse(text, out cc) || cc < 0 || cc > 127) {
			labelStatus.Text = "CC numbers are 0-127 (blank = none).";
			// Clearing the rows from inside the grid's own end-edit handler would re-enter the
			// grid's cell handling. BeginInvoke posts Fill so it runs after this handler returns.
			BeginInvoke(new Action(Fill));
			return;
		}
		// Saving right after Set means every accepted edit is stored at once. The refill that
		// follows updates the conflict notes on all rows.
		host.Link.Map.Set(f.Key, cc);
		host.SaveSettings();
		labelStatus.Text = f.Name + " = " + (cc >= 0 ? "CC #" + cc : "none") + ". Set the same on the unit (I/O > CTRL).";
		BeginInvoke(new Action(Fill));
	}

	void Grid_CellContentClick (object sender, DataGridViewCellEventArgs e) {
		// && binds tighter than ||, so this returns for header clicks (row -1) and for any column
		// other than the two test buttons.
		if (e.RowIndex < 0 || e.ColumnIndex != ColOn && e.ColumnIndex != ColOff) return;
		CcFunction f = shown[e.RowIndex];
		// Volume functions are sent only after the user confirms the warning; Cancel sends
		// nothing.
		if (f.Key.StartsWith("volume") &&
		    MessageBox.Show(this, f.Name + " changes the preset level by 1 dB and SAVES the preset. Send it?", "CC Map", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
			    return;
		int v = e.ColumnIndex == ColOn ? 127 : 0;
		// A non-null return is shown as the status text; null leads to the "Sent" message, which
		// quotes the CC number currently in the map.
		string error = host.Link.SendFunction(f.Key, v);
		labelStatus.Text = error ?? "Sent " + f.Name + " (CC #" + host.Link.Map.Get(f.Key) + ") = " + v + ".";
	}

	/// <summary>
	/// Copies bypass and X/Y CC numbers from the blocks of the unit's current preset into the map.
	/// The first delegate fills the blocks and err locals, and the second reads them, so the second
	/// must run after the first has finished.
	/// </summary>
	void ReadFromUnit () {
		if (!host.Link.IsConnected) {
			labelStatus.Text = "Connect first (MIDI In + Out, Connect in the main window).";
			return;
		}
		labelStatus.Text = "Reading the current preset's blocks...";
		List<AxeFxBlockState> blocks = null;
		string err = null;
		host.Link.RunBackground(delegate {
			blocks = host.Link.GetBlocks(out err);
		}, delegate {
			// A null block list means the read failed, and the error text is shown instead; the
			// map is left unchanged.
			if (blocks == null) {
				labelStatus.Text = err;
				return;
			}
			int n = 0;
			foreach (AxeFxBlockState b in blocks) {
				AxeFxBlockInfo info = b.Info;
				if (info == null) continue;
				// Only blocks that can be bypassed and whose "byp." key exists in the function
				// table are copied. A CC of 0 or anything above 127 becomes -1 (none): BypassCC 37
				// stays 37, while 0 and 200 both become -1.
				if (info.CanBypass && AxeFxData.Function("byp." + b.Id) != null) {
					int cc = b.BypassCC > 0 && b.BypassCC <= 127 ? b.BypassCC : -1;
					// Only real changes are counted, so n is the number of map entries that differ
					// from before.
					if (host.Link.Map.Get("byp." + b.Id) != cc) {
						host.Link.Map.Set("byp." + b.Id, cc);
						n++;
					}
				}
				// The same rule applies to X/Y: the function must exist, and 0 or out-of-range
				// values mean none.
				if (AxeFxData.Function("xy." + b.Id) != null) {
					int cc = b.XyCC > 0 && b.XyCC <= 127 ? b.XyCC : -1;
					if (host.Link.Map.Get("xy." + b.Id) != cc) {
						host.Link.Map.Set("xy." + b.Id, cc);
						n++;
					}
				}
			}
			// Settings are saved and the grid redrawn even when n is 0.
			host.SaveSettings();
			Fill();
			labelStatus.Text = "Read " + blocks.Count + " blocks from the current preset - " + n + " CC number" + (n == 1 ? "" : "s") + " updated. Load other presets to read more blocks.";
		});
	}
}

//
// FormMidiLog - a window that shows every MIDI message the app receives
//
public class FormMidiLog : Form {
	readonly AxeFxLink link;
	readonly TextBox text = new TextBox();
	readonly CheckBox pause = new CheckBox();
	/// <summary>
	/// The log keeps at most about this many characters; OnLog trims it once it grows past this
	/// limit.
	/// </summary>
	const int MaxChars = 200000;

	public FormMidiLog (AxeFxLink link) {
		this.link = link;
		Ui.DialogDefaults(this, "MIDI Log", 780, 520, true);
		ShowInTaskbar = true;
		text.Multiline = true;
		text.ReadOnly = true;
		text.ScrollBars = ScrollBars.Both;
		text.WordWrap = false;
		text.Font = Ui.Mono;
		text.BackColor = Color.White;
		text.Location = new Point(10, 10);
		text.Size = new Size(760, 464);
		text.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		Controls.Add(text);
		pause.Text = "Pause";
		pause.Location = new Point(10, 488);
		pause.AutoSize = true;
		pause.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		Controls.Add(pause);
		var bClear = Ui.Button(this, "Clear", 90, 484, 100, delegate { text.Clear(); }, 24);
		bClear.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		var bCopy = Ui.Button(this, "Copy All", 198, 484, 100, delegate { if (text.TextLength > 0) Clipboard.SetText(text.Text); }, 24);
		bCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		var bClose = Ui.Button(this, "Close", 650, 484, 120, delegate { Close(); }, 24);
		bClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		CancelButton = bClose;
		ButtonStyler.ApplyToTextButtons(this);
		// Each received MIDI message calls OnLog. The handler is removed when the window closes so
		// the link stops calling into a closed form.
		link.MidiLog += OnLog;
		FormClosed += (s, e) => link.MidiLog -= OnLog;
	}

	/// <summary>
	/// While Pause is ticked, incoming lines are dropped rather than stored, so they never appear
	/// after unpausing.
	/// </summary>
	void OnLog (string line) {
		if (pause.Checked || IsDisposed) return;
		// Once the text passes MaxChars, only the last half of the limit is kept. For example, at
		// 200001 characters it keeps the last 100000. The cut is by character count, so the first
		// kept line may start part-way.
		if (text.TextLength > MaxChars) text.Text = text.Text.Substring(text.TextLength - MaxChars / 2);
		// Each line starts with local time in hours, minutes, seconds and milliseconds, followed
		// by two spaces.
		text.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + "\r\n");
	}
}

//
// The setlist system guide - a window you can read while building, and print.
// Everything this app adds beyond the Axe-Fx III's built-in Setlists & Songs is green; what the
// Axe-Fx III has but the Axe-Fx II (and therefore AxeFXIIControl) doesn't is dark red.
//
public enum GuideKind { Heading, Text, Bullet, Step }
/// <summary>
/// Decides the color and the legend tag that Fill gives a line.
/// </summary>
public enum GuideScope { Both, AppExtra, IIIOnly }
/// <summary>
/// Scope defaults to Both, the enum's first value, when it is not set, as it is not in H.
/// </summary>
public class GuideLine {
	public GuideKind Kind;
	public GuideScope Scope;
	public string Text;
}
public class FormSetlistGuide : Form {
	public static readonly Color ColorBoth = Color.Black;
	public static readonly Color ColorExtra = Color.FromArgb(0, 120, 40);      // green: not on the Axe-Fx III at all
	public static readonly Color ColorIIIOnly = Color.FromArgb(170, 30, 30);   // dark red: Axe-Fx III feature, no Axe-Fx II + Workbench equivalent
	/// <summary>
	/// The tags are added to the text itself, so they stay in the plain text that Copy Text puts on
	/// the clipboard.
	/// </summary>
	public const string TagExtra = "[AxeFXIIControl extra]";
	public const string TagIIIOnly = "[Axe-Fx III only]";
	readonly RichTextBox box = new RichTextBox();

	public FormSetlistGuide () {
		Ui.DialogDefaults(this, "Setlists, Songs & Sections - Guide", 820, 680, true);
		MinimumSize = new Size(600, 400);
		ShowInTaskbar = true;
		box.Location = new Point(10, 10);
		box.Size = new Size(800, 622);
		box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		box.ReadOnly = true;
		box.BackColor = Color.White;
		box.BorderStyle = BorderStyle.FixedSingle;
		box.DetectUrls = false;
		Controls.Add(box);
		// Any exception from the clipboard call is caught and ignored, so a failed copy shows no
		// message.
		var bCopy = Ui.Button(this, "Copy Text", 10, 644, 120, delegate { try { Clipboard.SetText(box.Text); } catch (Exception) {} }, 24);
		bCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		var bClose = Ui.Button(this, "Close", 690, 644, 120, delegate { Close(); }, 24);
		bClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		CancelButton = bClose;
		ButtonStyler.ApplyToTextButtons(this);
		Fill();
	}

	/// <summary>
	/// Moving a zero-length selection to the end sets the color and font that AppendText then uses
	/// for the new text.
	/// </summary>
	void Add (string text, Color color, Font font) {
		box.SelectionStart = box.TextLength;
		box.SelectionLength = 0;
		box.SelectionColor = color;
		box.SelectionFont = font;
		box.AppendText(text);
	}

	/// <summary>
	/// Writes every GuideLine in the order Content returns them. Kind picks the layout and Scope
	/// picks the color and legend. The three fonts are created on each call and released when the
	/// form is disposed.
	/// </summary>
	void Fill () {
		Font fHead = new Font("Microsoft Sans Serif", 12, FontStyle.Bold);
		Font fBody = new Font("Microsoft Sans Serif", 9.75f);
		Font fLegend = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
		Disposed += delegate { fHead.Dispose(); fBody.Dispose(); fLegend.Dispose(); };
		int step = 0;
		foreach (GuideLine line in Content()) {
			// Headings ignore this color and always use Ui.Accent.
			Color color = line.Scope == GuideScope.AppExtra ? ColorExtra : line.Scope == GuideScope.IIIOnly ? ColorIIIOnly : ColorBoth;
			// Lines whose Scope is Both get no legend.
			string legend = line.Scope == GuideScope.AppExtra ? "  " + TagExtra : line.Scope == GuideScope.IIIOnly ? "  " + TagIIIOnly : "";
			switch (line.Kind) {
			case GuideKind.Heading:
				// Step numbering starts again under each heading, so the eight Quick start steps
				// are numbered 1 to 8.
				step = 0;
				Add("\n" + line.Text + "\n", Ui.Accent, fHead);
				break;
			case GuideKind.Text:
				Add(line.Text + legend + "\n", color, fBody);
				break;
			case GuideKind.Bullet:
				Add("   •  " + line.Text, color, fBody);
				// For bullets the legend is written separately in bold, while text and step lines
				// keep it in the body font.
				if (legend.Length > 0) Add(legend, color, fLegend);
				Add("\n", color, fBody);
				break;
			case GuideKind.Step:
				step++;
				Add("   " + step + ".  " + line.Text + legend + "\n", color, fBody);
				break;
			}
		}
		// After filling, the view scrolls back to the top so reading starts at the first heading.
		box.SelectionStart = 0;
		box.ScrollToCaret();
	}

	/// <summary>
	/// These helpers keep Content short: each one fixes the Kind, and all except H let Scope
	/// default to Both.
	/// </summary>
	static GuideLine H (string s) { return new GuideLine { Kind = GuideKind.Heading, Text = s }; }
	static GuideLine T (string s, GuideScope sc = GuideScope.Both) { return new GuideLine { Kind = GuideKind.Text, Text = s, Scope = sc }; }
	static GuideLine B (string s, GuideScope sc = GuideScope.Both) { return new GuideLine { Kind = GuideKind.Bullet, Text = s, Scope = sc }; }
	static GuideLine N (string s, GuideScope sc = GuideScope.Both) { return new GuideLine { Kind = GuideKind.Step, Text = s, Scope = sc }; }
	/// <summary>
	/// The list's order is the display order. A Step line counts up from the last Heading, so
	/// moving steps under a different heading changes their numbers.
	/// </summary>
	public static List<GuideLine> Content () {
		return new List<GuideLine> {
			H("How to read this guide"),
			B("Black text: works on your Axe-Fx II with AxeFXIIControl.", GuideScope.Both),
			B("Green text: AxeFXIIControl extras that even the Axe-Fx III's built-in setlists don't have.", GuideScope.AppExtra),
			B("Dark red text: Axe-Fx III (and FM9 / FM3) features that do NOT exist on the Axe-Fx II - listed so you know what to expect if you've used a III.", GuideScope.IIIOnly),

			H("What setlists, songs and sections are"),
			T("The Axe-Fx II has no setlist feature of its own - on the unit you only have presets and their 8 scenes. Fractal added Setlists & Songs to the Axe-Fx III with firmware 19.06. AxeFXIIControl gives the Axe-Fx II the same idea, run from your computer:", GuideScope.Both),
			B("A SECTION is one sound in a song - Intro, Verse, Chorus, Solo... Each section loads a scene (1-8). It can also load a preset of its own, so a song can change presets part-way through.", GuideScope.Both),
			B("A SONG is a name, a preset, a list of sections, an optional tempo and your notes.", GuideScope.Both),
			B("A SETLIST is a list of songs in the order you play them. A song can be in a setlist more than once.", GuideScope.Both),
			T("While you perform, the app sends the preset (Bank Select + Program Change), the section's scene and the song's tempo to the Axe-Fx II.", GuideScope.Both),

			H("Quick start"),
			N("Connect to the Axe-Fx II in the main window (MIDI Out, MIDI In, Connect).", GuideScope.Both),
			N("Press Presets on the toolbar once and read your presets (15-25 minutes) so the Workbench knows their names. This local list is separate from Axe-Edit - resync it after changing presets in Axe-Edit or on the unit.", GuideScope.Both),
			N("Open Setlists. Press New Setlist and give it a name (e.g. \"Friday at the Grange\") - a named setlist is needed before you can drop presets into it.", GuideScope.Both),
			N("Drag presets from list 3 (All presets) into list 2 (Songs). Select several with Ctrl / Shift to drag them at once. Each becomes a song with one section (\"Main\", Scene 1).", GuideScope.Both),
			N("Double-click a song to name its sections (Verse = Scene 1, Chorus = Scene 2, Solo = Scene 4 ...), set a tempo and write notes.", GuideScope.Both),
			N("Drag songs up and down in list 2 (or use Move Up / Move Down) to put them in playing order.", GuideScope.Both),
			N("Press Notes... to write notes for the whole setlist (venue, start time, tunings) - saved in setlistnotes.txt.", GuideScope.Both),
			N("Press Perform >> and play. Press Esc to go back.", GuideScope.Both),

			H("Building a song (Add Song... / Edit...)"),
			B("Song name - any length, shown large in the Perform view.", GuideScope.AppExtra),
			B("Preset - 0-767 on the XL / XL+ (0-383 on the Mark II). Try It loads it so you can hear it; Use Current Preset + Scene copies what is loaded on the unit.", GuideScope.Both),
			B("Set the tempo to - when ticked, the app sets the global tempo (30-250 BPM) every time the song loads. Works best when the preset's TEMPO TO USE is GLOBAL (TEMPO menu on the unit).", GuideScope.AppExtra),
			B("Sections - as many as you like, each with a name, a scene and optionally its own preset (leave \"Own preset\" blank to use the song's preset). Try Scene plays the selected section.", GuideScope.Both),
			B("Notes - key, capo, tuning, lyric cues... shown under the section buttons while you perform.", GuideScope.AppExtra),
			T("The Axe-Fx III limits a song to 6 sections and names to 10 characters, with 128 songs in total; AxeFXIIControl has no such limits.", GuideScope.AppExtra),

			H("Setlists"),
			B("New Setlist asks for a name; rename by clicking the selected name again or pressing F2 (or Rename). Each setlist needs its own name.", GuideScope.Both),
			B("Duplicate (handy for a shorter version of a set) copies the songs and the setlist notes; Delete removes both.", GuideScope.Both),
			B("Notes... - a page of notes per setlist, stored in setlistnotes.txt (one [[Setlist name]] block per setlist; you can also open it in any text editor).", GuideScope.Both),
			B("Print... - the setlist in large type for the stage floor; Export... - a text file, or a CSV for a spreadsheet, to send to the band.", GuideScope.AppExtra),
			B("Any number of setlists, and any number of songs in each.", GuideScope.AppExtra),
			B("The Axe-Fx III has exactly four setlists of up to 32 songs, and one is marked \"ACTIVE!\" for the FC footswitches.", GuideScope.IIIOnly),

			B("Songs: drag presets in from list 3 (or Add to Setlist / double-click a preset), Add Song..., Add Current, Edit (or double-click), Duplicate, Delete, drag to reorder or Move Up / Down. Load Song sends the selected song without entering Perform.", GuideScope.Both),
			B("Hold Ctrl while dropping presets ON a song to add them to that song as sections, each loading its own preset (like an Axe-Fx III section).", GuideScope.Both),
			B("Everything is saved at once in AxeFXIIControlSetlists.xml in the program folder - copy that file to back up or move your setlists.", GuideScope.Both),

			H("Performing (Perform >>)"),
			B("The screen shows the song name, preset name, tempo, the section buttons (the lit one is playing), your notes, and the next song.", GuideScope.Both),
			B("Mouse: click a section button, or << Song, < Section, Section >, Song >>, or click a song in the list on the right.", GuideScope.Both),
			B("Keyboard (big-key friendly, also works with a USB page-turner pedal or a programmable foot keyboard):", GuideScope.AppExtra),
			B("Right arrow or Space = next section;  Left arrow = previous section.", GuideScope.AppExtra),
			B("Down arrow or Page Down = next song;  Up arrow or Page Up = previous song.", GuideScope.AppExtra),
			B("1-8 = jump to section 1-8;  Enter = reload the current song;  Esc = back to editing.", GuideScope.AppExtra),
			B("Pressing next section on the last section moves on to the next song.", GuideScope.Both),
			B("If you change scene on the Axe-Fx II itself (or with an MFC-101), the lit section button follows it when that scene belongs to the song.", GuideScope.AppExtra),
			B("The computer is kept awake (no sleep, no screen saver) while Perform is on, and closing the window asks first.", GuideScope.AppExtra),
			B("By foot: in the Foot Controller window, map FCB1010 (or MFC-101) switches to Next / Previous song, Next / Previous section or Section 1-8 - they step the same setlist even with the Setlists window closed.", GuideScope.AppExtra),

			H("Tips"),
			B("Leave I/O > MIDI > MAPPING MODE at NONE and MIDI PC OFFSET at 0 (or enter the same offset under Options).", GuideScope.Both),
			B("Set I/O > MIDI > IGNORE REDUNDANT PC to ON if you don't want a song to reload the preset (and lose tweaks) when the next song uses the same preset.", GuideScope.Both),
			B("Sections that only change scene are gapless with spillover; a section with a different preset is a preset change (use GLOBAL > CONFIG > SPILLOVER for tails).", GuideScope.Both),
			B("Bypass / X/Y changes you make during a song are not saved unless you STORE the preset on the unit.", GuideScope.Both),

			H("Side by side: Axe-Fx III built-in setlists vs Axe-Fx II + Workbench"),
			T("On the Axe-Fx III (firmware 19.06+, with an FC foot controller) the system is a three-tier hierarchy, edited in Axe-Edit III's Setlists/Songs editor or on the unit (SETUP: FC Setlists/Songs):", GuideScope.IIIOnly),
			B("Songs - 128 in total. A song is a named slot (up to 10 characters) that acts as a container: it holds pointers, not audio.", GuideScope.IIIOnly),
			B("Sections - 6 per song (e.g. Intro, Verse, Chorus, Solo). Each section points to any preset and any scene (or the DEFAULT scene).", GuideScope.IIIOnly),
			B("Setlists - 4 in total, each holding up to 32 songs in any order. A song can be reused several times, or in different setlists for different bands.", GuideScope.IIIOnly),
			T("The Workbench uses the same three tiers on the Axe-Fx II:", GuideScope.Both),
			B("Songs - unlimited, names of any length, plus a tempo and notes per song.", GuideScope.AppExtra),
			B("Sections - unlimited per song; each points to a scene and, optionally, its own preset (otherwise the song's preset).", GuideScope.AppExtra),
			B("Setlists - unlimited, any number of songs, songs can repeat; plus setlist notes, print and export.", GuideScope.AppExtra),

			H("What the Axe-Fx II can't do (Axe-Fx III setlist features)"),
			T("These are part of the Axe-Fx III's built-in Setlists & Songs and have no equivalent on the Axe-Fx II - AxeFXIIControl can't add them because they live in the III's firmware and FC foot controllers:", GuideScope.IIIOnly),
			B("Setlists stored inside the unit, so they work with no computer connected.", GuideScope.IIIOnly),
			B("FC-6 / FC-12 footswitch functions SETLIST (select / toggle / inc-dec), SONG (select / toggle / inc-dec in set) and SECTION (select / toggle / inc-dec).", GuideScope.IIIOnly),
			B("The FC's main display and mini-displays showing the current song and section names.", GuideScope.IIIOnly),
			B("Editing setlists on the unit's front panel (SETUP: FC Setlists/Songs), and an \"ACTIVE!\" setlist chosen from the front panel or a footswitch.", GuideScope.IIIOnly),
			B("Setlists and songs included in a Fractal-Bot SYSTEM backup, plus import / export in Axe-Edit III.", GuideScope.IIIOnly),
			B("Named scenes, and a \"DEFAULT\" scene choice for a section (Axe-Fx II scenes are numbered 1-8 only).", GuideScope.IIIOnly),
			B("An MFC-101 connected to the Axe-Fx II can't run setlists by itself. It can step Workbench songs only through the computer: set I/O > MIDI > USB ADAPTER MODE = ON and map its switches in the Foot Controller window (CC only).", GuideScope.IIIOnly),

			H("What AxeFXIIControl adds (not on the Axe-Fx III either)"),
			B("Unlimited setlists, songs per setlist and sections per song; names of any length.", GuideScope.AppExtra),
			B("A tempo and free-text notes per song.", GuideScope.AppExtra),
			B("A full-screen Perform view on your computer or tablet, with keyboard control.", GuideScope.AppExtra),
			B("Building songs by dragging presets from the local preset list (searchable by name, amp, cab, drive, blocks).", GuideScope.AppExtra),
			B("Behringer FCB1010 (or any MIDI pedal) control of songs and sections through the Foot Controller window."
		, GuideScope.AppExtra),
		};
	}
}
}
