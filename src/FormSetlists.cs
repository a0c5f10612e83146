/*
 * A Windows Forms window for building setlists and then performing them live. The edit panel shows
 * three lists: setlists, the songs of the selected setlist, and the presets in the host's cache.
 * Edits change host.Setlists in place and then go through Changed or Save, which persists through
 * the host. The perform panel replaces the edit panel and is driven by keys, buttons and the
 * shared SetlistPlayer. The form sends selections to the player and follows its Changed and
 * Message events, and the performing flag decides which panel reacts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl{public class FormSetlists:Form{
		/// <summary>
		/// Source of the setlist library, MIDI link, player, preset cache and notes; the three
		/// properties below read through it on every access.
		/// </summary>
		readonly IAxeFxHost host;
SetlistLibrary Lib{get{return host.Setlists;}}
AxeFxLink Link{get{return host.Link;}}
SetlistPlayer Player{get{return host.Player;}}
		/// <summary>
		/// Custom drag formats: DragPresets carries an int[] of preset numbers and DragSong carries
		/// the dragged song's row index. SongList_DragOver rejects any other data.
		/// </summary>
		const string DragPresets="AxeFXIIControl.Presets",DragSong="AxeFXIIControl.Song";

		readonly Panel panelEdit=new Panel();
		readonly ListView setlistList=new ListView(),songList=new ListView(),presetList=new ListView();
		readonly Label setlistEmpty=new Label(),songsTitle=new Label(),presetHint=new Label(),labelStatus=new Label();
		readonly TextBox presetSearch=new TextBox();
		readonly ToolTip tips=new ToolTip{AutoPopDelay=12000};
		/// <summary>
		/// Maps each visible presetList row to its preset number, because the search filter hides
		/// rows; rebuilt on every FillPresets.
		/// </summary>
		List<int> shownPresets=new List<int>();

		readonly Panel panelPerform=new Panel();
		readonly Label perfSetlist=new Label(),perfSong=new Label(),perfPreset=new Label(),perfNext=new Label(),perfNotes=new Label(),perfStatus=new Label();
		readonly FlowLayoutPanel perfSections=new FlowLayoutPanel();
		readonly ListBox perfList=new ListBox();
		/// <summary>
		/// True between StartPerform and StopPerform. It routes player messages to perfStatus,
		/// enables the performance keys, blocks setlist renaming and skips the preset refresh on
		/// activation.
		/// </summary>
		bool performing;
		/// <summary>
		/// DragOver fires repeatedly, so this keeps the no-setlist hint from being rewritten on
		/// every event; it is cleared once a setlist is selected.
		/// </summary>
		bool warnedNoSetlist;
		/// <summary>
		/// Row highlighted as the current drop target, or -1 for none; SongList_DragDrop reads it
		/// as the insertion position.
		/// </summary>
		int dropIndex=-1;

		public FormSetlists(IAxeFxHost host){
			this.host=host;
			Ui.DialogDefaults(this,"Setlists - songs, sections and live performance",1240,740,true);
			MinimumSize=new Size(1000,600);
			ShowInTaskbar=true;KeyPreview=true;

			// Both panels fill the form; only one is visible at a time, and StartPerform and
			// StopPerform swap them.
			BuildEdit();BuildPerform();
			Controls.Add(panelPerform);Controls.Add(panelEdit);
			panelPerform.Visible=false;
			ButtonStyler.ApplyToTextButtons(panelEdit);ButtonStyler.ApplyToTextButtons(panelPerform);

			// Selecting the library's active setlist raises SelectedIndexChanged, which in turn
			// selects it in the player and fills the songs list.
			FillSetlists(Lib.ActiveSetlist);FillPresets();
			Player.Changed+=OnPlayerChanged;Player.Message+=OnPlayerMessage;
			// Refreshes list 3 when the window regains focus, so names read in the Presets window
			// appear; skipped while performing.
			Activated+=delegate{if(!performing)FillPresets();};
			FormClosing+=FormSetlists_FormClosing;
			// Unsubscribing keeps the player from calling into this form after it is gone.
			// KeepAwake(false) also covers closing in the middle of a performance.
			FormClosed+=delegate{Player.Changed-=OnPlayerChanged;Player.Message-=OnPlayerMessage;SetlistPlayer.KeepAwake(false);host.SaveSetlists();};
		}
		void FormSetlists_FormClosing(object sender,FormClosingEventArgs e){
			// Only a close by the user asks for confirmation, and the default button is No; other
			// close reasons go through without a prompt.
			if(performing && e.CloseReason==CloseReason.UserClosing && MessageBox.Show(this,"You are performing. Close the Setlists window?","Setlists",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)
				e.Cancel=true;
		}

		//=========================================================== model access
		int CurrentIndex{get{return setlistList.SelectedIndices.Count>0?setlistList.SelectedIndices[0]:-1;}}
		/// <summary>
		/// Null when nothing is selected or the selected row is outside the library's range.
		/// </summary>
		Setlist Current{get{int i=CurrentIndex;return i<0||i>=Lib.Setlists.Count?null:Lib.Setlists[i];}}
		/// <summary>
		/// Prefers the cached name; otherwise uses the link's name, but only when n is the preset
		/// loaded now. Otherwise it returns an empty string, and callers substitute "Preset n".
		/// </summary>
		string PresetName(int n){
			CachedPreset c=host.Cache.Find(n);
			if(c!=null&&c.Name.Length>0)return c.Name;
			return n==Link.CurrentPreset&&!string.IsNullOrEmpty(Link.CurrentPresetName)?Link.CurrentPresetName:"";}

		static Label PaneTitle(string text){return new Label{Text=text,Dock=DockStyle.Top,Height=26,Font=Ui.Heading,ForeColor=Ui.Accent,TextAlign=ContentAlignment.MiddleLeft};}
		static FlowLayoutPanel ButtonRow(int height){return new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=height,Padding=new Padding(0,4,0,0),WrapContents=true};}
		/// <summary>
		/// Adds the button to the flow row and returns it so callers can attach a tooltip or font.
		/// </summary>
		static Button RowButton(FlowLayoutPanel row,string text,int width,EventHandler click)
		{
			Button b=new Button{Text=text,Size=new Size(width,26),Margin=new Padding(0,0,6,6)};
			b.Click+=click;row.Controls.Add(b);return b;
		}

		//=============================================================== building
		void BuildEdit()
		{
			panelEdit.Dock=DockStyle.Fill;
			// status strip at the bottom
			Panel statusBar=new Panel{Dock=DockStyle.Bottom,Height=44,Width=1240};
			labelStatus.Location=new Point(10,4);labelStatus.Size=new Size(940,36);
			labelStatus.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
			labelStatus.ForeColor=Ui.Message;
			labelStatus.Text="Build a set: name a setlist (list 1), then drag presets from list 3 into the songs (list 2). Guide... explains everything.";
			statusBar.Controls.Add(labelStatus);
			Button guide=Ui.Button(statusBar,"Guide...",990,9,110,delegate{ShowGuide();},24);
			guide.Anchor=AnchorStyles.Top|AnchorStyles.Right;
			Button close=Ui.Button(statusBar,"Close",1110,9,110,delegate{Close();},24);
			close.Anchor=AnchorStyles.Top|AnchorStyles.Right;
			// Sending the anchored status label to the back keeps the Guide and Close buttons
			// drawn on top of it when the window narrows.
			labelStatus.SendToBack();

			// The outer split keeps the setlists pane at a fixed width and the inner split keeps
			// the presets pane fixed, so the songs pane takes any resize.
			SplitContainer outer=new SplitContainer{Dock=DockStyle.Fill,SplitterWidth=6,FixedPanel=FixedPanel.Panel1};
			SplitContainer inner=new SplitContainer{Dock=DockStyle.Fill,SplitterWidth=6,FixedPanel=FixedPanel.Panel2};
			outer.Panel1.Padding=new Padding(10,6,2,0);
			inner.Panel1.Padding=new Padding(2,6,2,0);inner.Panel2.Padding=new Padding(2,6,10,0);
			outer.Panel2.Controls.Add(inner);
			// WinForms docks controls in reverse order of addition. The Fill split is added before
			// the Bottom bar, so the bar claims its strip first and the split fills the rest.
			panelEdit.Controls.Add(outer);panelEdit.Controls.Add(statusBar);

			// ----- list 1: setlists
			setlistList.Dock=DockStyle.Fill;setlistList.View=View.Details;setlistList.FullRowSelect=true;setlistList.HideSelection=false;
			setlistList.MultiSelect=false;setlistList.LabelEdit=true;setlistList.HeaderStyle=ColumnHeaderStyle.Nonclickable;
			setlistList.Font=new Font("Microsoft Sans Serif",9.75f);
			setlistList.Columns.Add("Setlist",168);setlistList.Columns.Add("Songs",52,HorizontalAlignment.Right);
			// A selection makes the player switch setlist, then shows the songs with the player's
			// song index selected. With no selection, the songs list is emptied.
			setlistList.SelectedIndexChanged+=delegate{if(CurrentIndex>=0){Player.SelectSetlist(CurrentIndex);FillSongs(Player.SongIndex);}else FillSongs(0);};
			setlistList.BeforeLabelEdit+=delegate(object s,LabelEditEventArgs e){if(performing)e.CancelEdit=true;};
			setlistList.AfterLabelEdit+=SetlistList_AfterLabelEdit;
			tips.SetToolTip(setlistList,"Click a selected setlist's name again (or press F2) to rename it.");
			setlistEmpty.Text="No setlists yet.\n\nClick New Setlist to name your first setlist - then drag presets into it.";
			setlistEmpty.Dock=DockStyle.Fill;setlistEmpty.TextAlign=ContentAlignment.MiddleCenter;
			// Shares the Fill area with setlistList; FillSetlists shows exactly one of the two.
			setlistEmpty.ForeColor=Color.Gray;setlistEmpty.BackColor=Color.White;setlistEmpty.Visible=false;
			FlowLayoutPanel l1=ButtonRow(136);
			RowButton(l1,"New Setlist",110,delegate{NewSetlist();});
			RowButton(l1,"Rename",110,delegate{RenameSetlist();});
			RowButton(l1,"Duplicate",110,delegate{DuplicateSetlist();});
			RowButton(l1,"Delete",110,delegate{DeleteSetlist();});
			Button notes=RowButton(l1,"Notes...",110,delegate{EditNotes();});
			tips.SetToolTip(notes,"Write and review notes for this setlist (saved in setlistnotes.txt).");
			Button print=RowButton(l1,"Print...",110,delegate{PrintSetlist();});
			tips.SetToolTip(print,"Print the setlist in large type for the stage (songs, sections, tempos, notes).");
			Button exp=RowButton(l1,"Export...",110,delegate{ExportSetlist();});
			tips.SetToolTip(exp,"Save the setlist as a text or CSV file (e.g. to send to the band).");
			// Fill controls go in first and the bottom row and title last, so the docked strips
			// are laid out before the lists fill the remainder.
			outer.Panel1.Controls.Add(setlistList);
			outer.Panel1.Controls.Add(setlistEmpty);
			outer.Panel1.Controls.Add(l1);
			outer.Panel1.Controls.Add(PaneTitle("1. Setlists"));

			// ----- list 2: songs in the setlist
			songList.Dock=DockStyle.Fill;songList.View=View.Details;songList.FullRowSelect=true;songList.HideSelection=false;
			songList.MultiSelect=false;songList.HeaderStyle=ColumnHeaderStyle.Nonclickable;songList.Font=new Font("Microsoft Sans Serif",9f);
			songList.Columns.Add("#",32,HorizontalAlignment.Right);
			songList.Columns.Add("Song",150);songList.Columns.Add("Preset",52,HorizontalAlignment.Right);
			songList.Columns.Add("Preset Name",130);songList.Columns.Add("Sections (scene)",180);
			songList.Columns.Add("BPM",44,HorizontalAlignment.Right);
			songList.DoubleClick+=delegate{EditSong();};
			songList.AllowDrop=true;
			// A song drag carries only its row index and requests Move, which SongList_DragOver
			// recognises as a reorder.
			songList.ItemDrag+=delegate{if(songList.SelectedIndices.Count>0)songList.DoDragDrop(new DataObject(DragSong,songList.SelectedIndices[0]),DragDropEffects.Move);};
			songList.DragOver+=SongList_DragOver;
			songList.DragDrop+=SongList_DragDrop;
			songList.DragLeave+=delegate{ClearDropMark();};
			FlowLayoutPanel l2=ButtonRow(70);
			RowButton(l2,"Add Song...",110,delegate{AddSong(false);});
			Button addCur=RowButton(l2,"Add Current",110,delegate{AddSong(true);});
			tips.SetToolTip(addCur,"Add the preset and scene loaded on the Axe-Fx II now as a song.");
			RowButton(l2,"Edit...",80,delegate{EditSong();});
			RowButton(l2,"Duplicate",90,delegate{DuplicateSong();});
			RowButton(l2,"Delete",80,delegate{DeleteSong();});
			RowButton(l2,"Move Up",90,delegate{MoveSong(-1);});
			RowButton(l2,"Move Down",90,delegate{MoveSong(1);});
			RowButton(l2,"Load Song",100,delegate{LoadSelectedSong();});
			Button perf=RowButton(l2,"Perform >>",120,delegate{StartPerform();});perf.Font=Ui.Bold;
			songsTitle.Dock=DockStyle.Top;songsTitle.Height=26;songsTitle.Font=Ui.Heading;songsTitle.ForeColor=Ui.Accent;
			songsTitle.TextAlign=ContentAlignment.MiddleLeft;songsTitle.AutoEllipsis=true;
			inner.Panel1.Controls.Add(songList);inner.Panel1.Controls.Add(l2);inner.Panel1.Controls.Add(songsTitle);

			// ----- list 3: all presets
			presetList.Dock=DockStyle.Fill;presetList.View=View.Details;presetList.FullRowSelect=true;presetList.HideSelection=false;
			presetList.MultiSelect=true;presetList.HeaderStyle=ColumnHeaderStyle.Nonclickable;presetList.ShowItemToolTips=true;
			presetList.Font=new Font("Microsoft Sans Serif",9f);
			presetList.Columns.Add("#",42,HorizontalAlignment.Right);presetList.Columns.Add("Preset",200);
			// Preset drags carry the mapped preset numbers, not row indexes, so the search filter
			// cannot shift them.
			presetList.ItemDrag+=delegate{List<int> chosen=SelectedPresetNumbers();if(chosen.Count>0)presetList.DoDragDrop(new DataObject(DragPresets,chosen.ToArray()),DragDropEffects.Copy);};
			presetList.DoubleClick+=delegate{AddSelectedPresets(-1);};
			Panel searchBar=new Panel{Dock=DockStyle.Top,Height=28};
			Ui.Label(searchBar,"Search:",0,6);
			presetSearch.Location=new Point(50,3);presetSearch.Size=new Size(230,21);
			presetSearch.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
			// Refilters list 3 on every keystroke.
			presetSearch.TextChanged+=delegate{FillPresets();};
			searchBar.Controls.Add(presetSearch);
			FlowLayoutPanel l3=ButtonRow(70);
			Button add=RowButton(l3,"Add to Setlist",120,delegate{AddSelectedPresets(-1);});
			tips.SetToolTip(add,"Add the selected presets as songs (same as dragging them into list 2).");
			Button presetsBtn=RowButton(l3,"Presets...",110,delegate{host.OpenScreen("presets");});
			tips.SetToolTip(presetsBtn,"Open the Presets window to read or resync the local preset list.");
			presetHint.AutoSize=false;presetHint.Size=new Size(280,28);presetHint.ForeColor=Color.Gray;
			l3.Controls.Add(presetHint);
			inner.Panel2.Controls.Add(presetList);
			inner.Panel2.Controls.Add(searchBar);
			inner.Panel2.Controls.Add(l3);
			inner.Panel2.Controls.Add(PaneTitle("3. All presets - drag into list 2"));

			// splitter positions set once both panes have real sizes
			Load+=delegate{try{outer.SplitterDistance=250;inner.SplitterDistance=Math.Max(300,inner.Width-310);}catch(Exception){}};
		}

		//==================================================================== lists
		void FillSetlists(int select)
		{
			// Rebuilds the setlist rows and selects one. The selected index is clamped into range:
			// -1 becomes 0, and 5 with three setlists becomes 2. Selecting raises
			// SelectedIndexChanged, which fills the songs.
			setlistList.BeginUpdate();setlistList.Items.Clear();
			foreach(Setlist s in Lib.Setlists)
				setlistList.Items.Add(new ListViewItem(new[]{s.Name,s.Songs.Count.ToString()}));
			setlistList.EndUpdate();
			bool empty=Lib.Setlists.Count==0;
			setlistEmpty.Visible=empty;setlistList.Visible=!empty;
			if(!empty){
				int i=Math.Max(0,Math.Min(select,Lib.Setlists.Count-1));
				setlistList.Items[i].Selected=true;setlistList.Items[i].Focused=true;setlistList.EnsureVisible(i);
			}
			else FillSongs(0);
		}

		/// <summary>
		/// Compares trimmed names without regard to case, so "Gig " and "gig" collide. exceptIndex
		/// skips the setlist being renamed; -1 checks them all.
		/// </summary>
		bool NameTaken(string name,int exceptIndex)
		{
			for(int i=0;i<Lib.Setlists.Count;i++)
				if(i!=exceptIndex && string.Equals(Lib.Setlists[i].Name.Trim(),name.Trim(),StringComparison.OrdinalIgnoreCase))return true;
			return false;
		}
		/// <summary>
		/// Asks again until the name is unique or the user cancels, which returns null. Each new
		/// prompt starts from the rejected text.
		/// </summary>
		string AskName(string title,string value,int exceptIndex)
		{
			while(true)
			{
				string n=Ask(title,"Setlist name (each setlist needs its own name):",value);
				if(n==null)return null;
				if(!NameTaken(n,exceptIndex))return n;
				MessageBox.Show(this,"There is already a setlist named \""+n+"\". Please choose another name.",title,MessageBoxButtons.OK,MessageBoxIcon.Information);
				value=n;
			}
		}

		/// <summary>
		/// Small modal text prompt. It returns the trimmed text, or null on Cancel or a blank
		/// entry. The using block disposes the form after ShowDialog.
		/// </summary>
		string Ask(string title,string prompt,string value)
		{
			using(Form f=new Form())
			{
				Ui.DialogDefaults(f,title,440,120,false);
				Ui.Label(f,prompt,12,14);
				TextBox t=new TextBox{Location=new Point(12,36),Size=new Size(416,21),Text=value};
				f.Controls.Add(t);
				Button ok=Ui.Button(f,"OK",180,76,120,delegate{f.DialogResult=DialogResult.OK;f.Close();},24);
				Button cancel=Ui.Button(f,"Cancel",308,76,120,delegate{f.DialogResult=DialogResult.Cancel;f.Close();},24);
				f.AcceptButton=ok;f.CancelButton=cancel;
				ButtonStyler.ApplyToTextButtons(f);
				f.Shown+=delegate{t.SelectAll();};
				return f.ShowDialog(this)==DialogResult.OK && t.Text.Trim().Length>0?t.Text.Trim():null;
			}
		}

		void NewSetlist()
		{
			// Proposes "Setlist N" from the count plus one and steps N past taken names. With two
			// setlists where "Setlist 3" exists, the proposal becomes "Setlist 4".
			int n=Lib.Setlists.Count+1;
			string proposed="Setlist "+n;
			while(NameTaken(proposed,-1))proposed="Setlist "+(++n);
			string name=AskName("New Setlist",proposed,-1);
			if(name==null)return;
			Lib.Setlists.Add(new Setlist{Name=name});
			// The new setlist is last in the library, so it is selected.
			FillSetlists(Lib.Setlists.Count-1);Save();
			labelStatus.Text="Setlist \""+name+"\" created - now drag presets from list 3 into list 2.";
		}
		void RenameSetlist()
		{
			int i=CurrentIndex;if(i<0){labelStatus.Text="Select a setlist first.";return;}
			string old=Lib.Setlists[i].Name;
			string n=AskName("Rename Setlist",old,i);
			if(n==null)return;
			ApplyRename(i,old,n);
		}
		void SetlistList_AfterLabelEdit(object sender,LabelEditEventArgs e)
		{
			// e.Label is null when the edit was cancelled or left unchanged.
			if(e.Label==null)return;
			string n=e.Label.Trim();int i=e.Item;
			// The ListView never keeps the typed text; ApplyRename refills the list with the
			// stored name instead.
			e.CancelEdit=true;
			if(n.Length==0){labelStatus.Text="A setlist needs a name.";return;}
			if(NameTaken(n,i)){labelStatus.Text="There is already a setlist named \""+n+"\" - choose another name.";return;}
			string old=Lib.Setlists[i].Name;
			// Deferred until the label-edit event has returned, so the list is rebuilt outside the
			// edit.
			BeginInvoke(new Action(delegate{ApplyRename(i,old,n);}));
		}
		void ApplyRename(int i,string old,string n)
		{
			Lib.Setlists[i].Name=n;
			// Notes are keyed by setlist name, so they are renamed too. A notes error replaces the
			// success message.
			string err=host.Notes.Rename(old,n);
			FillSetlists(i);Save();
			labelStatus.Text=err??"Renamed to \""+n+"\".";
		}
		void DuplicateSetlist()
		{
			Setlist src=Current;if(src==null){labelStatus.Text="Select a setlist first.";return;}
			string proposed=src.Name+" (copy)";
			int n=2;
			// "Gig (copy)" is tried first, then "Gig (copy 2)", "Gig (copy 3)" and so on until a
			// name is free.
			while(NameTaken(proposed,-1))
				proposed=src.Name+" (copy "+(n++)+")";
			string name=AskName("Duplicate Setlist",proposed,-1);
			if(name==null)return;
			// The copy gets each song through Clone instead of sharing the source list, and is
			// inserted right after the source.
			Setlist copy=new Setlist{Name=name,Songs=src.Songs.Select(x=>x.Clone()).ToList()};
			int at=CurrentIndex+1;
			Lib.Setlists.Insert(at,copy);
			string err=host.Notes.Copy(src.Name,name);	// the copy's notes are a copy too
			FillSetlists(at);Save();
			if(err!=null)labelStatus.Text=err;
		}
		void DeleteSetlist()
		{
			Setlist s=Current;if(s==null){labelStatus.Text="Select a setlist first.";return;}
			// Only mentions the notes in the prompt when the setlist has some.
			bool hasNotes=host.Notes.Get(s.Name).Length>0;
			if(MessageBox.Show(this,"Delete the setlist \""+s.Name+"\" ("+s.Songs.Count+" songs)"+(hasNotes?" and its notes":"")+"?","Delete Setlist",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
			int i=CurrentIndex;
			Lib.Setlists.RemoveAt(i);
			host.Notes.Remove(s.Name);
			// Keeps the library's active index inside the shortened list, or at 0 when it is
			// empty.
			if(Lib.ActiveSetlist>=Lib.Setlists.Count)Lib.ActiveSetlist=Math.Max(0,Lib.Setlists.Count-1);
			// Selects the previous setlist; deleting the first passes -1, which FillSetlists
			// clamps to 0.
			FillSetlists(i-1);Save();
		}

		/// <summary>Setlist notes window - remembered per setlist, saved in setlistnotes.txt.</summary>
		void EditNotes()
		{
			Setlist s=Current;if(s==null){labelStatus.Text="Select (or create) a setlist first.";return;}
			using(FormSetlistNotes dlg=new FormSetlistNotes(s.Name,host.Notes.Get(s.Name)))
			{
				if(dlg.ShowDialog(this)!=DialogResult.OK)return;
				string err=host.Notes.Set(s.Name,dlg.NotesText);
				labelStatus.Text=err??"Notes for \""+s.Name+"\" saved in setlistnotes.txt.";
			}
		}

		/// <summary>
		/// Saves through the host; only a failure is shown.
		/// </summary>
		void Save()
		{
			string err=host.SaveSetlists();
			if(err!=null)labelStatus.Text=err;
		}

		void FillSongs(int select)
		{
			Setlist s=Current;
			songsTitle.Text=s!=null?"2. Songs in \""+s.Name+"\"":"2. Songs (create or select a setlist in list 1)";
			songList.BeginUpdate();songList.Items.Clear();
			// A tempo of 0 or less is shown as an empty BPM cell.
			if(s!=null)
				for(int i=0;i<s.Songs.Count;i++)
				{
					Song x=s.Songs[i];
					songList.Items.Add(new ListViewItem(new[]{
						(i+1).ToString(),x.Name,x.Preset.ToString(),PresetName(x.Preset),x.SectionSummary(),x.Tempo>0?x.Tempo.ToString():""}));
				}
			songList.EndUpdate();
			if(songList.Items.Count>0)
			{
				int i=Math.Max(0,Math.Min(select,songList.Items.Count-1));
				songList.Items[i].Selected=true;songList.Items[i].Focused=true;songList.EnsureVisible(i);
			}
			// keep the counts column fresh
			int ci=CurrentIndex;
			// Song edits do not rebuild list 1, so the song count of the current setlist row is
			// updated here.
			if(ci>=0 && s!=null && ci<setlistList.Items.Count)setlistList.Items[ci].SubItems[1].Text=s.Songs.Count.ToString();
		}

		int SelectedSong{get{return songList.SelectedIndices.Count>0?songList.SelectedIndices[0]:-1;}}

		/// <summary>
		/// Common end of every song edit. The player is clamped first, then list 2 is redrawn with
		/// selectSong selected (FillSongs clamps it) and the library is saved.
		/// </summary>
		void Changed(int selectSong)
		{
			Player.Clamp();
			FillSongs(selectSong);Save();
		}

		void AddSong(bool fromCurrent)
		{
			Setlist s=Current;if(s==null){labelStatus.Text="Create (or select) a setlist in list 1 first.";return;}
			Song song;
			if(fromCurrent)
			{
				// A negative CurrentPreset means the link does not know the loaded preset.
				if(Link.CurrentPreset<0){labelStatus.Text="The current preset isn't known - connect first (or load a preset).";return;}
				song=new Song{
					Name=Link.CurrentPresetName.Length>0?Link.CurrentPresetName:"Preset "+Link.CurrentPreset,
					Preset=Link.CurrentPreset,
					Sections=new List<SongSection>{new SongSection{Name="Main",Scene=Math.Max(1,Link.CurrentScene)}}};
			}
			else
			{
				using(FormSongEditor dlg=new FormSongEditor(host,null))
				{
					if(dlg.ShowDialog(this)!=DialogResult.OK)return;
					song=dlg.Result;
				}
			}
			// Inserts after the selected song, or at the end when none is selected.
			int at=SelectedSong>=0?SelectedSong+1:s.Songs.Count;
			s.Songs.Insert(at,song);
			Changed(at);
			labelStatus.Text="Added \""+song.Name+"\".";
		}

		/// <summary>A new song built from a preset: the preset's own name and one Main section on scene 1;
		/// a double-click in the songs list adds the sections and scenes.</summary>
		Song NewSongFromPreset(int n)
		{
			string name=PresetName(n);
			return new Song{Name=name.Length>0?name:"Preset "+n,Preset=n,
				Sections=new List<SongSection>{new SongSection{Name="Main",Scene=1}}};
		}
		List<int> SelectedPresetNumbers()
		{
			// Maps selected rows through shownPresets; rows beyond the map are dropped.
			return presetList.SelectedIndices.Cast<int>().Where(i=>i<shownPresets.Count).Select(i=>shownPresets[i]).ToList();
		}
		/// <summary>
		/// Passing -1 lets InsertPresets place the songs after the selected song.
		/// </summary>
		void AddSelectedPresets(int at)
		{
			List<int> chosen=SelectedPresetNumbers();
			if(chosen.Count==0){labelStatus.Text="Select one or more presets in list 3 first.";return;}
			InsertPresets(chosen,at);
		}
		/// <summary>Insert each chosen preset as a song of its own (in order), from position <paramref name="at"/>.</summary>
		void InsertPresets(List<int> presets,int at)
		{
			Setlist s=Current;
			if(s==null){labelStatus.Text="Name a setlist first: click New Setlist in list 1, then add presets.";return;}
			// An out-of-range position means after the selected song or at the end. For example,
			// with three songs and the second selected, -1 becomes 2. The presets then go to 2, 3
			// and so on in order, and Changed selects the first one added.
			if(at<0||at>s.Songs.Count)at=SelectedSong>=0?SelectedSong+1:s.Songs.Count;
			int pos=at;
			foreach(int n in presets)s.Songs.Insert(pos++,NewSongFromPreset(n));
			Changed(at);
			labelStatus.Text="Added "+presets.Count+" song"+(presets.Count==1?"":"s")+" to \""+s.Name+"\". Double-click a song to add sections (verse, chorus, solo...).";
		}
		void EditSong()
		{
			Setlist s=Current;int i=SelectedSong;
			if(s==null || i<0)return;
			using(FormSongEditor dlg=new FormSongEditor(host,s.Songs[i]))
			{
				if(dlg.ShowDialog(this)!=DialogResult.OK)return;
				// On Cancel the song is left as it was and nothing is saved.
				s.Songs[i]=dlg.Result;
			}
			Changed(i);
		}
		void DuplicateSong()
		{
			Setlist s=Current;int i=SelectedSong;
			if(s==null || i<0)return;
			s.Songs.Insert(i+1,s.Songs[i].Clone());
			Changed(i+1);
		}
		void DeleteSong()
		{
			Setlist s=Current;int i=SelectedSong;
			if(s==null || i<0)return;
			if(MessageBox.Show(this,"Remove \""+s.Songs[i].Name+"\" from the setlist?","Delete Song",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
			s.Songs.RemoveAt(i);
			// Selects the song before the removed one; removing the first passes -1, which is
			// clamped to 0.
			Changed(i-1);
		}
		void MoveSong(int delta)
		{
			Setlist s=Current;int i=SelectedSong;int j=i+delta;
			// Moves that would leave the list, such as Move Down on the last song, do nothing.
			if(s==null || i<0 || j<0 || j>=s.Songs.Count)return;
			// Swaps with the neighbour, and the selection follows the moved song.
			Song t=s.Songs[i];s.Songs[i]=s.Songs[j];s.Songs[j]=t;
			Changed(j);
		}

		/// <summary>Load the selected song's first section on the Axe-Fx II.</summary>
		void LoadSelectedSong()
		{
			int i=SelectedSong;if(Current==null || i<0)return;
			Player.SelectSetlist(CurrentIndex);		// the SONGS list may show another setlist than Player.Setlist
			Player.GoSong(i);
		}

		// ----------------------------------------------------------- drag & drop
		int RowAt(int screenX,int screenY)
		{
			// The screen point is converted to client coordinates and tested at x=4 inside the
			// first column, so only the row height decides the hit. Below the last row it returns
			// -1.
			Point p=songList.PointToClient(new Point(screenX,screenY));
			ListViewItem item=songList.GetItemAt(4,p.Y);
			return item!=null?item.Index:-1;
		}
		void MarkDrop(int row)
		{
			// DragOver fires continuously, so an unchanged row is not repainted.
			if(row==dropIndex)return;
			ClearDropMark();dropIndex=row;
			if(row>=0 && row<songList.Items.Count)songList.Items[row].BackColor=Color.FromArgb(255,236,170);
		}
		void ClearDropMark()
		{
			if(dropIndex>=0 && dropIndex<songList.Items.Count)songList.Items[dropIndex].BackColor=songList.BackColor;
			dropIndex=-1;
		}
		void SongList_DragOver(object sender,DragEventArgs e)
		{
			// Only this window's two formats are accepted; anything else is refused.
			bool presets=e.Data.GetDataPresent(DragPresets);
			bool move=e.Data.GetDataPresent(DragSong);
			if(!presets && !move){e.Effect=DragDropEffects.None;return;}
			if(Current==null)
			{
				e.Effect=DragDropEffects.None;
				if(!warnedNoSetlist)labelStatus.Text="Name a setlist first: click New Setlist in list 1 - then you can drop presets here.";
				warnedNoSetlist=true;
				return;
			}
			warnedNoSetlist=false;
			// The row under the cursor is highlighted. A song drag only needs the Move effect,
			// while a preset drag also updates the status hint.
			int row=RowAt(e.X,e.Y);
			MarkDrop(row);
			if(move)
			{
				e.Effect=DragDropEffects.Move;
				return;
			}
			// Bit 8 of KeyState is the Ctrl key.
			bool asSection=(e.KeyState & 8)!=0;	// hold Ctrl
			e.Effect=DragDropEffects.Copy;
			labelStatus.Text=asSection && row>=0
				?"Drop to add as SECTIONS of \""+Current.Songs[row].Name+"\" (each section loads its own preset)."
				:row>=0?"Drop to insert before song "+(row+1)+".   (Hold Ctrl and drop on a song to add sections to it.)":"Drop to add at the end of the setlist.";
		}
		void SongList_DragDrop(object sender,DragEventArgs e)
		{
			// The highlighted row is read before ClearDropMark resets it to -1.
			int at=dropIndex;ClearDropMark();
			Setlist s=Current;
			if(s==null)return;
			if(e.Data.GetDataPresent(DragSong))
			{
				int from=(int)e.Data.GetData(DragSong);
				if(from<0 || from>=s.Songs.Count)return;
				// Dropping below the rows moves the song to the end. Because the song is removed
				// before being inserted, songs A B C D E with B dragged onto D become A C D B E,
				// so a song lands after its target when moving down. Dragging D onto B gives A D B
				// C E, before the target.
				int to=at<0?s.Songs.Count-1:at;
				if(to==from)return;
				Song moving=s.Songs[from];s.Songs.RemoveAt(from);
				// After the removal the list is one shorter, so the position is capped at its new
				// count.
				to=Math.Min(to,s.Songs.Count);
				s.Songs.Insert(to,moving);
				Changed(to);labelStatus.Text="Moved \""+moving.Name+"\" to position "+(to+1)+".";
				return;
			}
			int[] presets=e.Data.GetData(DragPresets) as int[];
			if(presets==null || presets.Length==0)return;
			bool asSection=(e.KeyState & 8)!=0;
			// A Ctrl-drop on a song row adds sections; without a row it falls through to a normal
			// insert.
			if(asSection && at>=0 && at<s.Songs.Count)
			{
				// Ctrl-drop ON a song = add these presets as SECTIONS of that song (each carries its own preset).
				Song song=s.Songs[at];
				foreach(int n in presets)
				{
					string nm=PresetName(n);
					// Each new section has its own preset and starts on scene 1, named after the
					// preset or "Preset n".
					song.Sections.Add(new SongSection{Name=nm.Length>0?nm:"Preset "+n,Scene=1,Preset=n});
				}
				Changed(at);
				labelStatus.Text="Added "+presets.Length+" section"+(presets.Length==1?"":"s")+" to \""+song.Name+"\". Double-click it to set names and scenes.";
				return;
			}
			// A plain drop inserts before the highlighted row, or appends when there is none.
			InsertPresets(presets.ToList(),at<0?s.Songs.Count:at);
		}

		//===================================================================== presets
		void FillPresets()
		{
			// The search text is split into lowercase words. A preset is shown only when each word
			// occurs in its search text, so "clean fender" matches either order. Unread presets
			// are searched as "N (not read)".
			string[] words=presetSearch.Text.ToLowerInvariant().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
			int total=Link.PresetCount;
			// The top visible row is remembered so a refill without a filter does not jump back to
			// preset 0.
			int scroll=presetList.TopItem!=null?presetList.TopItem.Index:0;
			presetList.BeginUpdate();presetList.Items.Clear();
			shownPresets=new List<int>();
			int named=0;
			for(int i=0;i<total;i++)
			{
				CachedPreset p=host.Cache.Find(i);
				// named counts every cached preset, including those hidden by the filter, for the
				// hint below.
				if(p!=null)named++;
				string search=p!=null?p.SearchText():i+" (not read)";
				if(words.Any(w=>!search.Contains(w)))continue;
				ListViewItem item=new ListViewItem(new[]{i.ToString(),p!=null && p.Name.Length>0?p.Name:"(not read)"});
				if(p==null)item.ForeColor=Color.Gray;
				else item.ToolTipText=p.Name+"\nAmp 1: "+p.Amp1+(p.Amp2.Length>0?"\nAmp 2: "+p.Amp2:"")+(p.Cab1.Length>0?"\nCab 1: "+p.Cab1:"")+(p.Drive1.Length>0?"\nDrive 1: "+p.Drive1:"")+"\nBlocks: "+p.Blocks;
				presetList.Items.Add(item);
				shownPresets.Add(i);
			}
			presetList.EndUpdate();
			// The scroll position is restored only without a filter, because filtered row indexes
			// no longer match the remembered one. A failure here is ignored.
			if(words.Length==0 && scroll>0 && scroll<presetList.Items.Count)
			{
				// restore the scroll position after the refill
				try{presetList.TopItem=presetList.Items[scroll];}catch(Exception){}
			}
			presetHint.Text=named==0
				?"Preset names not read yet - press Presets... to read them."
				:named+" of "+total+" names (local list - may be out of sync).";
		}

		//===================================================================== export
		List<string> SheetLines(Setlist set,bool withNotes)
		{
			// Builds two lines per song and adds the song's notes when asked. Song lines start
			// with their number, while preset and note lines are indented six spaces; PrintSetlist
			// uses that indent to choose the font.
			List<string> lines=new List<string>();
			for(int i=0;i<set.Songs.Count;i++)
			{
				Song s=set.Songs[i];
				string pn=PresetName(s.Preset);
				lines.Add((i+1)+".  "+s.Name+(s.Tempo>0?"   ("+s.Tempo+" BPM)":""));
				lines.Add("      Preset "+s.Preset+(pn.Length>0?" - "+pn:"")+"     "+string.Join("  |  ",s.Sections.Select(x=>x.Name+": "+x.Describe())));
				if(withNotes && !string.IsNullOrWhiteSpace(s.Notes))
					foreach(string l in s.Notes.Replace("\r","").Split('\n'))lines.Add("      "+l);
			}
			return lines;
		}

		/// <summary>Print the setlist in large type, shown first in a print preview.</summary>
		void PrintSetlist()
		{
			Setlist set=Current;
			if(set==null || set.Songs.Count==0){labelStatus.Text="Select a setlist with songs first.";return;}
			List<string> body=SheetLines(set,true);
			string setNotes=host.Notes.Get(set.Name);
			// Setlist notes are indented three spaces, so they also print in the small detail
			// font.
			if(setNotes.Length>0){body.Add("");body.Add("Setlist notes:");body.AddRange(setNotes.Replace("\r","").Split('\n').Select(x=>"   "+x));}
			// Shared across PrintPage calls and reset in BeginPrint, so a print run after the
			// preview starts again from the first line.
			int line=0;
			var doc=new System.Drawing.Printing.PrintDocument{DocumentName=set.Name};
			doc.BeginPrint+=delegate{line=0;};
			doc.PrintPage+=delegate(object sender,System.Drawing.Printing.PrintPageEventArgs e)
			{
				using(Font titleFont=new Font("Arial",22,FontStyle.Bold))
				using(Font songFont=new Font("Arial",14,FontStyle.Bold))
				using(Font lineFont=new Font("Arial",10))
				{
					float y=e.MarginBounds.Top;
					if(line==0)
					{
						e.Graphics.DrawString(set.Name,titleFont,Brushes.Black,e.MarginBounds.Left,y);
						y+=titleFont.GetHeight(e.Graphics)+12;
					}
					while(line<body.Count)
					{
						// unindented lines are the songs - those are the ones that must be large on stage
						string l=body[line];
						// Any line starting with three spaces is a detail line; the unindented
						// song lines print in the larger bold font.
						bool detail=l.StartsWith("   ");
						Font f=detail?lineFont:songFont;
						float h=f.GetHeight(e.Graphics)+4;
						// When the next line does not fit, another page is requested. line is not
						// advanced, so that line opens the next page.
						if(y+h>e.MarginBounds.Bottom){e.HasMorePages=true;return;}
						e.Graphics.DrawString(l,f,Brushes.Black,new RectangleF(e.MarginBounds.Left,y,e.MarginBounds.Width,h));
						y+=h;line++;
					}
					e.HasMorePages=false;
				}
			};
			// a preview window the player can SEE before it goes to the printer
			using(PrintPreviewDialog preview=new PrintPreviewDialog{Document=doc,Width=900,Height=900,UseAntiAlias=true})
				preview.ShowDialog(this);
		}

		void ExportSetlist()
		{
			Setlist set=Current;
			if(set==null || set.Songs.Count==0){labelStatus.Text="Select a setlist with songs first.";return;}
			SaveFileDialog dlg=new SaveFileDialog();
			dlg.Title="Export Setlist";
			dlg.Filter="Text file (*.txt)|*.txt|CSV for a spreadsheet (*.csv)|*.csv";
			dlg.FileName=set.Name;
			using(dlg)
			{
				if(dlg.ShowDialog(this)!=DialogResult.OK)return;
				try
				{
					// CSV is written when the CSV filter is chosen or the file name ends in .csv;
					// any other case writes plain text.
					if(dlg.FilterIndex==2 || dlg.FileName.EndsWith(".csv",StringComparison.OrdinalIgnoreCase))
					{
						// Quotes every text field, doubles inner quotes and flattens line breaks,
						// so Say "Hi" becomes "Say ""Hi""".
						Func<string,string> q=v=>"\""+(v??"").Replace("\"","\"\"").Replace("\r"," ").Replace("\n"," ")+"\"";
						System.Text.StringBuilder csv=new System.Text.StringBuilder();
						csv.AppendLine("Position,Song,Preset,Preset Name,Sections,Tempo,Notes");
						for(int i=0;i<set.Songs.Count;i++)
						{
							Song s=set.Songs[i];
							csv.AppendLine((i+1)+","+q(s.Name)+","+s.Preset+","+q(PresetName(s.Preset))+","+q(s.SectionSummary())+","+(s.Tempo>0?s.Tempo.ToString():"")+","+q(s.Notes));
						}
						System.IO.File.WriteAllText(dlg.FileName,csv.ToString());
					}
					else
					{
						// The title is underlined with at least eight '=' characters: "Gig" gets
						// 8, and a 13-character name gets 13.
						List<string> lines=new List<string>{set.Name,new string('=',Math.Max(8,set.Name.Length)),""};
						lines.AddRange(SheetLines(set,true));
						string setNotes=host.Notes.Get(set.Name);
						if(setNotes.Length>0){lines.Add("");lines.Add("Setlist notes:");lines.Add(setNotes);}
						System.IO.File.WriteAllLines(dlg.FileName,lines);
					}
					labelStatus.Text="Exported to "+dlg.FileName;
				}
				catch(Exception ex)
				{
					// Any exception while writing is reported in the status bar instead of being
					// raised.
					labelStatus.Text="Could not export: "+ex.Message;
				}
			}
		}

		/// <summary>Plain-English guide to setlists, songs, sections and performing.</summary>
		FormSetlistGuide guide;
		void ShowGuide()
		{
			// One guide window is reused; a new one is created only after the previous one has
			// been closed.
			if(guide==null || guide.IsDisposed){guide=new FormSetlistGuide();guide.Show(this);}
			else guide.Activate();
		}

		//==================================================================== perform
		void BuildPerform()
		{
			// Fixed pixel positions laid out for the default 1240-wide window, with anchors
			// letting the labels and lists stretch when it is resized.
			panelPerform.Dock=DockStyle.Fill;panelPerform.Size=ClientSize;panelPerform.BackColor=Ui.Dark;
			// live view
			perfSetlist.Location=new Point(20,14);perfSetlist.AutoSize=true;
			perfSetlist.Font=Ui.Heading;perfSetlist.ForeColor=Color.FromArgb(160,170,190);
			panelPerform.Controls.Add(perfSetlist);
			perfSong.Location=new Point(20,40);perfSong.Size=new Size(920,60);
			perfSong.Font=Ui.Huge;perfSong.ForeColor=Color.White;perfSong.AutoEllipsis=true;
			perfSong.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
			panelPerform.Controls.Add(perfSong);
			perfPreset.Location=new Point(24,104);perfPreset.Size=new Size(920,24);
			perfPreset.Font=new Font("Microsoft Sans Serif",12);perfPreset.ForeColor=Ui.Amber;
			perfPreset.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
			panelPerform.Controls.Add(perfPreset);
			perfSections.Location=new Point(20,140);perfSections.Size=new Size(920,250);
			perfSections.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
			perfSections.BackColor=Ui.Dark;perfSections.WrapContents=true;
			panelPerform.Controls.Add(perfSections);
			perfNotes.Location=new Point(24,400);perfNotes.Size=new Size(916,130);
			perfNotes.Font=new Font("Microsoft Sans Serif",12);
			perfNotes.ForeColor=Color.FromArgb(220,224,232);
			perfNotes.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
			panelPerform.Controls.Add(perfNotes);
			perfNext.Location=new Point(24,540);perfNext.Size=new Size(916,24);
			perfNext.Font=new Font("Microsoft Sans Serif",11,FontStyle.Italic);
			perfNext.ForeColor=Color.FromArgb(150,160,180);
			perfNext.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
			panelPerform.Controls.Add(perfNext);
			// song list + navigation
			perfList.Location=new Point(960,40);perfList.Size=new Size(262,524);
			perfList.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Right;
			perfList.BackColor=Ui.DarkPanel;perfList.ForeColor=Color.White;
			perfList.BorderStyle=BorderStyle.None;perfList.Font=new Font("Microsoft Sans Serif",11);
			perfList.IntegralHeight=false;
			// Clicking another song in the side list jumps the player to it; clicking the current
			// song does nothing.
			perfList.Click+=delegate{if(perfList.SelectedIndex>=0 && perfList.SelectedIndex!=Player.SongIndex)Player.GoSong(perfList.SelectedIndex);};
			perfList.TabStop=false;
			panelPerform.Controls.Add(perfList);
			Label songsLabel=Ui.Label(panelPerform,"Songs",960,16,Ui.Heading,Color.FromArgb(160,170,190));
			songsLabel.Anchor=AnchorStyles.Top|AnchorStyles.Right;
			string[] names={"<< Song","< Section","Section >","Song >>"};
			// Parallel to names: button i runs acts[i], and the buttons are placed 190 pixels
			// apart.
			EventHandler[] acts={delegate{Player.PreviousSong();},delegate{Player.PreviousSection();},delegate{Player.NextSection();},delegate{Player.NextSong();}};
			for(int i=0;i<4;i++)
			{
				Button b=Ui.Button(panelPerform,names[i],20+i*190,580,180,acts[i],56);
				b.Font=new Font("Microsoft Sans Serif",13,FontStyle.Bold);
				b.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;b.TabStop=false;	// Space/arrows stay with the form (next section)
			}
			Button songNotes=Ui.Button(panelPerform,"Setlist Notes",960,590,126,delegate{
				// Edits the notes of the setlist being played by the player, which need not be the
				// one selected in list 1.
				Setlist sl=Player.Setlist;if(sl==null)return;
				using(FormSetlistNotes dlg=new FormSetlistNotes(sl.Name,host.Notes.Get(sl.Name)))
					if(dlg.ShowDialog(this)==DialogResult.OK){string err=host.Notes.Set(sl.Name,dlg.NotesText);if(err!=null)perfStatus.Text=err;}
			},24);
			songNotes.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;songNotes.TabStop=false;
			Button done=Ui.Button(panelPerform,"Exit (Esc)",1096,590,126,delegate{StopPerform();},24);
			done.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;done.TabStop=false;
			perfStatus.Location=new Point(20,646);perfStatus.Size=new Size(1200,60);
			perfStatus.ForeColor=Color.FromArgb(255,150,150);
			perfStatus.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
			perfStatus.Text="Keys:  Right / Space = next section    Left = previous section    Down / PgDn = next song    Up / PgUp = previous song    1-8 = section    Enter = reload song    Esc = exit";
			panelPerform.Controls.Add(perfStatus);
		}

		void StartPerform()
		{
			Setlist s=Current;
			// A performance needs at least one song and an open MIDI output; otherwise only the
			// status line changes.
			if(s==null || s.Songs.Count==0){labelStatus.Text="Add some songs to the setlist first.";return;}
			if(!Link.IsOutputOpen){labelStatus.Text="Select the Axe-Fx II MIDI Out device in the main window first.";return;}
			performing=true;
			SetlistPlayer.KeepAwake(true);
			panelEdit.Visible=false;panelPerform.Visible=true;
			perfSetlist.Text=s.Name.ToUpperInvariant();
			perfList.Items.Clear();
			// The side list is filled once here; song edits are not possible while performing.
			for(int i=0;i<s.Songs.Count;i++)perfList.Items.Add((i+1)+".  "+s.Songs[i].Name);
			Player.SelectSetlist(CurrentIndex);
			// Starts at the selected song, or at the first song when none is selected. The
			// remaining display is drawn by OnPlayerChanged.
			Player.GoSong(Math.Max(0,SelectedSong));
		}
		void StopPerform()
		{
			performing=false;
			SetlistPlayer.KeepAwake(false);
			panelPerform.Visible=false;panelEdit.Visible=true;
			// Back in edit mode, list 2 selects the song the performance stopped on.
			FillSongs(Player.SongIndex);
		}
		void OnPlayerMessage(string s)
		{
			// Messages go to whichever panel is visible.
			if(performing)perfStatus.Text=s;else labelStatus.Text=s;
		}

		void OnPlayerChanged()
		{
			// In edit mode only the selection follows the player: either the setlist (which
			// refills the songs) or the song row, never both in one call.
			if(!performing)
			{
				// follow the player: select its setlist, or its song in the songs list
				if(Lib.ActiveSetlist>=0 && Lib.ActiveSetlist<setlistList.Items.Count && CurrentIndex!=Lib.ActiveSetlist)
					FillSetlists(Lib.ActiveSetlist);
				else if(Player.SongIndex<songList.Items.Count && SelectedSong!=Player.SongIndex)
				{
					songList.SelectedIndices.Clear();
					songList.Items[Player.SongIndex].Selected=true;
					songList.EnsureVisible(Player.SongIndex);
				}
				return;
			}
			Setlist s=Player.Setlist;Song song=Player.Song;
			if(s==null || song==null)return;
			perfSong.Text=song.Name;
			int si=Player.SectionIndex;
			// The preset is looked up for the current section through PresetOf instead of
			// song.Preset.
			int preset=song.PresetOf(si);
			string pn=PresetName(preset);
			// For example, preset 42 "Clean" at 120 BPM as the third of ten songs gives "Preset 42
			// -  Clean      120 BPM      Song 3 of 10".
			perfPreset.Text="Preset "+preset+(pn.Length>0?"  -  "+pn:"")+(song.Tempo>0?"      "+song.Tempo+" BPM":"")+"      Song "+(Player.SongIndex+1)+" of "+s.Songs.Count;
			perfNotes.Text=song.Notes??"";
			perfNext.Text=Player.SongIndex+1<s.Songs.Count?"Next: "+s.Songs[Player.SongIndex+1].Name:"Last song of the set";
			perfSections.SuspendLayout();
			// Each section button gets its own new Font below, so the old buttons and their fonts
			// are disposed on every change.
			foreach(Control old in perfSections.Controls.Cast<Control>().ToList()){Font f=old.Font;old.Dispose();f.Dispose();}
			perfSections.Controls.Clear();
			for(int i=0;i<song.Sections.Count;i++)
			{
				// A copy of the loop index, so each button's click handler keeps its own section
				// number.
				int idx=i;
				LedButton b=new LedButton{
					Text=(i+1)+".  "+song.Sections[i].Name,SubText=song.Sections[i].Describe(),
					Size=new Size(200,70),Margin=new Padding(0,0,10,10),
					Font=new Font("Microsoft Sans Serif",12,FontStyle.Bold),
					Active=i==si,ActiveColor=Color.FromArgb(40,100,200),TabStop=false};
				b.Click+=delegate{Player.GoSection(idx);};
				perfSections.Controls.Add(b);
			}
			perfSections.ResumeLayout();
			// The side list highlights the current song.
			if(perfList.Items.Count>Player.SongIndex)perfList.SelectedIndex=Player.SongIndex;
		}

		//================================================================== keyboard
		protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
		{
			// rename the selected setlist with F2
			if(keyData==Keys.F2 && setlistList.Focused && setlistList.SelectedItems.Count>0)
			{
				// F2 starts the in-place rename; returning true keeps the key from reaching the
				// list.
				setlistList.SelectedItems[0].BeginEdit();return true;
			}
			if(performing)
			{
				// While performing, these keys are taken before any control sees them. Returning
				// true consumes them, and the buttons are non-tab stops so focus stays with the
				// form.
				switch(keyData)
				{
					case Keys.Space:
					case Keys.Right:Player.NextSection();return true;
					case Keys.Left:Player.PreviousSection();return true;
					case Keys.Down:
					case Keys.PageDown:Player.NextSong();return true;
					case Keys.Up:
					case Keys.PageUp:Player.PreviousSong();return true;
					case Keys.Enter:Player.Reload();return true;
					case Keys.Escape:StopPerform();return true;
				}
				// Digits 1 to 8 on the main row or the numpad pick sections 0 to 7; for example,
				// D3 gives section index 2.
				if(keyData>=Keys.D1 && keyData<=Keys.D8){Player.GoSection((int)keyData-(int)Keys.D1);return true;}
				if(keyData>=Keys.NumPad1 && keyData<=Keys.NumPad8){Player.GoSection((int)keyData-(int)Keys.NumPad1);return true;}
			}
			// Any other key gets the normal handling.
			return base.ProcessCmdKey(ref msg,keyData);
		}
	}
}
