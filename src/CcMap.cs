/*
 * Keeps the user's CC number for every function key in the data tables, starting from their
 * defaults. It reads and writes the numbers as cc.<key> entries in an application settings
 * section.
 */
using System.Collections.Generic;
using System.Linq;

namespace MidiControl
{
    /// <summary>
    /// Maps each function key to one MIDI CC number (customisable). -1 = unmapped.
    /// </summary>
    public class CcMap
    {
        readonly Dictionary<string, int> map = new Dictionary<string, int>();

        public CcMap() { ResetToDefaults(); }

        public void ResetToDefaults()
        {
            map.Clear();
            foreach (var f in AxeFxData.CcFunctions) map[f.Key] = f.DefaultCC > 0 ? f.DefaultCC : -1;
        }

        public int Get(string key) { int v; return map.TryGetValue(key, out v) ? v : -1; }
        public void Set(string key, int cc)
        {
            // Any value outside 0-127, such as 128 or -5, is stored as -1, the unmapped marker
            // that Get also returns for unknown keys.
            if (cc < 0 || cc > 127) map[key] = -1; else map[key] = cc;
        }

        public void Load(System.Configuration.AppSettingsSection section)
        {
            foreach (var f in AxeFxData.CcFunctions)
            {
                var el = section.Settings["cc." + f.Key];
                int v;
                // Missing or non-numeric entries keep the current value, so loading a partial
                // section leaves the defaults in place.
                if (el != null && int.TryParse(el.Value, out v)) Set(f.Key, v);
            }
        }

        public void Save(System.Configuration.AppSettingsSection section)
        {
            foreach (var f in AxeFxData.CcFunctions)
            {
                string k = "cc." + f.Key;
                // Removes the key first so that the written value replaces any existing one.
                section.Settings.Remove(k);
                section.Settings.Add(k, Get(f.Key).ToString());
            }
        }

        /// <summary>Other function keys sharing the same CC as `key` (conflicts).</summary>
        public List<CcFunction> Conflicts(string key)
        {
            int cc = Get(key);
            if (cc < 0) return new List<CcFunction>();
            return AxeFxData.CcFunctions.Where(f => f.Key != key && Get(f.Key) == cc).ToList();
        }
    }
}
