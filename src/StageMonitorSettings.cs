using System;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>How the stage monitor looks and where it opens; saved with the app's settings.</summary>
    public class StageMonitorSettings
    {
        const string Prefix = "stageMonitor.";

        /// <summary>Device name of the stage screen; "" = any screen but the main one.</summary>
        public string ScreenName = "";
        /// <summary>Text size, 60-160 %.</summary>
        public int TextScale = 100;
        public bool HighContrast;
        /// <summary>TV safe margin, 0-5 % of each edge.</summary>
        public int SafeMargin;
        public bool BurnInShift;
        /// <summary>"strip", "full" or "off".</summary>
        public string TunerMode = "strip";
        public bool ShowBlocks = true, ShowNotes = true, ShowTimer = true, ShowClock = true;
        /// <summary>Seconds until an untouched setlist overview closes, 3-60.</summary>
        public int OverviewSeconds = 8;

        public void Load(AppSettingsSection section)
        {
            Func<string, string> get = k => { KeyValueConfigurationElement e = section.Settings[Prefix + k]; return e != null ? e.Value : null; };
            Func<string, bool, bool> flag = (k, d) => get(k) == null ? d : get(k) == "true";
            Func<string, int, int, int, int> number = (k, min, max, d) => { int v; return int.TryParse(get(k), out v) ? Math.Max(min, Math.Min(max, v)) : d; };
            ScreenName = get("screen") ?? "";
            TextScale = number("textScale", 60, 160, 100);
            HighContrast = flag("highContrast", false);
            SafeMargin = number("safeMargin", 0, 5, 0);
            BurnInShift = flag("burnInShift", false);
            string tuner = get("tuner");
            TunerMode = tuner == "full" || tuner == "off" ? tuner : "strip";
            ShowBlocks = flag("showBlocks", true);
            ShowNotes = flag("showNotes", true);
            ShowTimer = flag("showTimer", true);
            ShowClock = flag("showClock", true);
            OverviewSeconds = number("overviewSeconds", 3, 60, 8);
        }

        public void Save(AppSettingsSection section)
        {
            Action<string, object> put = (k, v) =>
            {
                section.Settings.Remove(Prefix + k);
                section.Settings.Add(Prefix + k, v is bool ? ((bool)v ? "true" : "false") : Convert.ToString(v));
            };
            put("screen", ScreenName ?? "");
            put("textScale", TextScale);
            put("highContrast", HighContrast);
            put("safeMargin", SafeMargin);
            put("burnInShift", BurnInShift);
            put("tuner", TunerMode);
            put("showBlocks", ShowBlocks);
            put("showNotes", ShowNotes);
            put("showTimer", ShowTimer);
            put("showClock", ShowClock);
            put("overviewSeconds", OverviewSeconds);
        }

        /// <summary>The screen named ScreenName; when it isn't there, another screen than the main one; else null.</summary>
        public Screen FindScreen()
        {
            Screen[] screens = Screen.AllScreens;
            return screens.FirstOrDefault(s => s.DeviceName == ScreenName) ?? screens.FirstOrDefault(s => !s.Primary);
        }
    }

    /// <summary>What the stage monitor shows besides the setlist: a message, the set timer, the test pattern.</summary>
    public class StageMonitorState
    {
        public string Message = "";
        /// <summary>When the set timer was started; null while it is stopped.</summary>
        public DateTime? SetStarted;
        public bool TestPattern;

        /// <summary>Raised by Touch: an open monitor redraws.</summary>
        public event Action Changed;

        public void Touch() { if (Changed != null) Changed(); }
    }
}
