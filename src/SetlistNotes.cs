/*
 * Keeps one text block of notes per setlist in a plain file and reads that file again on every
 * call, so outside edits show up at once. Get and Copy only read. Set, Rename and Remove go
 * through Change, which reads all blocks, edits the list and rewrites the whole file. Failures
 * come back as an error text instead of an exception, and Get turns them into "".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MidiControl
{
    /// <summary>
    /// The setlists' notes, in setlistnotes.txt in the program folder: one block per setlist, a line
    /// [[Setlist name]] and then its text. The file may be edited in a text editor, so it is read each time.
    /// </summary>
    public class SetlistNotes
    {
        public const string FileName = "setlistnotes.txt";
        readonly string path;

        public SetlistNotes(string folder) { path = Path.Combine(folder, FileName); }

        /// <summary>
        /// Lines before the first [[...]] header are dropped. The flush delegate stores the pending
        /// block with its lines joined by CRLF and trailing whitespace trimmed. Duplicate names
        /// become separate blocks, and lookups find the first one.
        /// </summary>
        List<KeyValuePair<string, string>> Read()
        {
            var blocks = new List<KeyValuePair<string, string>>();
            if (!File.Exists(path)) return blocks;
            string name = null;
            var text = new List<string>();
            Action flush = delegate { if (name != null) blocks.Add(new KeyValuePair<string, string>(name, string.Join("\r\n", text).TrimEnd())); };
            foreach (string line in File.ReadAllLines(path))
            {
                string t = line.Trim();
                // Only the trimmed line must start and end with the brackets, so "  [[Fri]]  "
                // names Fri, and "[[]]" is a header with an empty name.
                if (t.StartsWith("[[") && t.EndsWith("]]") && t.Length >= 4) { flush(); name = t.Substring(2, t.Length - 4); text.Clear(); }
                else if (name != null) text.Add(line);
            }
            flush();
            return blocks;
        }

        /// <summary>Reads the file, lets the change work on its blocks, writes it back. The error, or null.</summary>
        string Change(Action<List<KeyValuePair<string, string>>> change)
        {
            try
            {
                var blocks = Read();
                change(blocks);
                var lines = new List<string>();
                foreach (var b in blocks)
                {
                    // A block with empty text is not written, which is how Set(name, "") deletes a
                    // block.
                    if (b.Value.Length == 0) continue;
                    lines.Add("[[" + b.Key + "]]");
                    lines.Add(b.Value);
                    // The empty entry puts a blank line after each block, so the file ends with a
                    // line break.
                    lines.Add("");
                }
                File.WriteAllText(path, string.Join("\r\n", lines));
                return null;
            }
            catch (Exception ex) { return "Could not save the setlist notes (" + FileName + "): " + ex.Message; }
        }

        public string Get(string name)
        {
            // On a miss, Find returns a default pair whose Value is null, which becomes "".
            try { return Read().Find(b => b.Key == name).Value ?? ""; }
            catch (Exception) { return ""; }
        }

        public string Set(string name, string text)
        {
            return Change(blocks =>
            {
                int i = blocks.FindIndex(b => b.Key == name);
                var block = new KeyValuePair<string, string>(name, (text ?? "").TrimEnd());
                if (i >= 0) blocks[i] = block; else blocks.Add(block);
            });
        }

        public string Rename(string oldName, string newName)
        {
            return Change(blocks =>
            {
                int i = blocks.FindIndex(b => b.Key == oldName);
                // A missing old name changes nothing. If the new name already exists, both blocks
                // stay, and Get returns the earlier one.
                if (i >= 0) blocks[i] = new KeyValuePair<string, string>(newName, blocks[i].Value);
            });
        }

        public string Copy(string from, string to)
        {
            string text;
            try { text = Read().Find(b => b.Key == from).Value ?? ""; }
            catch (Exception ex) { return "Could not read the setlist notes (" + FileName + "): " + ex.Message; }
            // An empty or missing source writes nothing and reports success (null).
            return text.Length == 0 ? null : Set(to, text);
        }

        public string Remove(string name)
        {
            return Change(blocks => blocks.RemoveAll(b => b.Key == name));
        }
    }
}
