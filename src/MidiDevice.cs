/*
 * Wraps winmm to list the system's MIDI devices and to open, send short messages on, and close one
 * MIDI Out device. ConfigMidiDevices refills two caller-owned ArrayLists: MIDI In devices as plain
 * name strings, and MIDI Out devices as MidiOutDevice objects that carry their winmm id and name.
 * A MidiOutDevice keeps its winmm handle in a field, so MidiOutOpen must come before SendCCMsg,
 * and MidiOutClose releases the handle again.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace MidiControl
{
    /// <summary>
    /// The Workbench's own winmm wrapper: lists the system's MIDI devices and
    /// sends short messages to a MIDI Out device.
    /// </summary>
    public abstract class MidiDeviceAbstract
    {
        /// <summary>
        /// The winmm return codes as numbers, so calls can be compared against NOERROR.
        /// </summary>
        public enum MMResult : uint
        {
            NOERROR = 0, ERROR = 1, BADDEVICEID = 2, NOTENABLED = 3, ALLOCATED = 4, INVALHANDLE = 5,
            NODRIVER = 6, NOMEM = 7, INVALPARAM = 11, UNPREPARED = 64, STILLPLAYING = 65, NOTREADY = 67
        }

        public string deviceName = "";
        /// <summary>
        /// The winmm device index, from 0 to the device count minus one, that midiOutOpen receives;
        /// ConfigMidiDevices fills it in.
        /// </summary>
        public uint deviceId;

        /// <summary>
        /// The layout must match the native capability struct, with Unicode text, because
        /// Marshal.SizeOf of this struct is passed to the native call as the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct MIDIOUTCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            /// <summary>
            /// A fixed 32-character buffer, so a device name holds at most 31 characters plus its
            /// terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public ushort wTechnology, wVoices, wNotes, wChannelMask;
            public uint dwSupport;
        }

        /// <summary>
        /// The In caps struct has no technology, voice, note or channel-mask fields, so it is
        /// shorter than the Out one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct MIDIINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwSupport;
        }

        [DllImport("winmm.dll")] protected static extern uint midiOutGetNumDevs();
        /// <summary>
        /// CharSet.Unicode makes the marshaller bind the wide-character variant of this caps call.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] protected static extern MMResult midiOutGetDevCaps(UIntPtr deviceId, ref MIDIOUTCAPS caps, uint size);
        [DllImport("winmm.dll")] protected static extern uint midiInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] protected static extern MMResult midiInGetDevCaps(UIntPtr deviceId, ref MIDIINCAPS caps, uint size);
        /// <summary>
        /// A zero callback and zero flags open the device with no callback; any result but NOERROR
        /// leaves the out handle unused.
        /// </summary>
        [DllImport("winmm.dll")] protected static extern MMResult midiOutOpen(out IntPtr handle, uint deviceId, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] protected static extern MMResult midiOutShortMsg(IntPtr handle, uint message);
        [DllImport("winmm.dll")] protected static extern MMResult midiOutClose(IntPtr handle);

        /// <summary>Refills both lists: the MIDI In device names and the MIDI Out devices.</summary>
        public static void ConfigMidiDevices(ArrayList midiInDevices, ArrayList midiOutDevices)
        {
            // Clearing first makes a rescan replace the earlier lists instead of appending to
            // them.
            midiInDevices.Clear();
            midiOutDevices.Clear();
            try
            {
                uint ins = midiInGetNumDevs();
                for (uint i = 0; i < ins; i++)
                {
                    MIDIINCAPS caps = new MIDIINCAPS();
                    // A device whose caps query fails is skipped, so an In name's position in the
                    // list can differ from its winmm id.
                    if (midiInGetDevCaps((UIntPtr)i, ref caps, (uint)Marshal.SizeOf(caps)) == MMResult.NOERROR) midiInDevices.Add(caps.szPname);
                }
                uint outs = midiOutGetNumDevs();
                for (uint i = 0; i < outs; i++)
                {
                    MIDIOUTCAPS caps = new MIDIOUTCAPS();
                    // Out devices keep their own winmm id, so skipped entries do not shift which
                    // device midiOutOpen opens.
                    if (midiOutGetDevCaps((UIntPtr)i, ref caps, (uint)Marshal.SizeOf(caps)) == MMResult.NOERROR)
                        midiOutDevices.Add(new MidiOutDevice { deviceId = i, deviceName = caps.szPname });
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }

    public class MidiOutDevice : MidiDeviceAbstract
    {
        /// <summary>The winmm handle; zero while closed.</summary>
        public IntPtr handle = IntPtr.Zero;

        public bool MidiOutOpen()
        {
            // Calling this on an already open device returns true without opening it a second
            // time.
            if (handle != IntPtr.Zero) return true;
            IntPtr h;
            if (midiOutOpen(out h, deviceId, IntPtr.Zero, IntPtr.Zero, 0) != MMResult.NOERROR) return false;
            handle = h;
            return true;
        }

        public void MidiOutClose()
        {
            // A second close, or a close before any open, does nothing.
            if (handle == IntPtr.Zero) return;
            midiOutClose(handle);
            handle = IntPtr.Zero;
        }

        public MMResult SendCCMsg(uint message)
        {
            // The message packs the status byte into the low byte, then data 1 and data 2 above
            // it, e.g. CC 34 value 127 on channel 1 is 0xB0 | 34 << 8 | 127 << 16 = 0x007F22B0.
            return handle == IntPtr.Zero ? MMResult.INVALHANDLE : midiOutShortMsg(handle, message);
        }
    }
}
