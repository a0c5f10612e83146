/*
 * Carries one catalogue entry: display texts, its place in the menus, a step list, and an optional
 * app action with an argument, plus a helper that flattens the texts into one lowercase string for
 * searching.
 */
using System;
using System.Linq;

namespace MidiControl
{
    /// <summary>
    /// One user function: a labelled action.
    /// </summary>
    public class AxeFxFunction
    {
        public int Number;
        public string Title;
        public string Category;
        public string Location;
        public string Description;
        public string[] Steps;
        public FnAction Action;
        public string Arg = "";
        public string Note = "";
        public string Keywords = "";
        public string ManualRef = "";

        public bool HasMidi { get { return Action != FnAction.None; } }
        /// <summary>
        /// Steps may be null. Null text fields become empty through string concatenation. ManualRef
        /// and Arg are left out, so neither one is searched.
        /// </summary>
        public string SearchText()
        {
            return (Number + " " + Title + " " + Category + " " + Location + " "
                + Description + " " + Keywords + " " + Note + " "
                + string.Join(" ", Steps ?? new string[0])).ToLowerInvariant();
        }
    }
}
