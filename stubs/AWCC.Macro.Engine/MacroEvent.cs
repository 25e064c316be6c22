// Stand-in for the host's macro engine events (AWCC.Macro.Engine): the recorded events of a key action.
using System;

namespace AWCC.Macro.Engine
{
    public enum MacroEventType
    {
        KEYBOARD,
        DELAY
    }

    public abstract class MacroEvent
    {
        protected MacroEvent(Guid id, MacroEventType type)
        {
            Id = id;
            Type = type;
        }

        public Guid Id { get; }
        public MacroEventType Type { get; }
    }

    public class KeyboardEvent : MacroEvent
    {
        public KeyboardEvent(Guid id, ushort virtualKey, ushort makeCode, uint message, ushort flags, uint extraInformation, string description)
            : base(id, MacroEventType.KEYBOARD)
        {
            VirtualKey = virtualKey;
            MakeCode = makeCode;
            Message = message;
            Flags = flags;
            ExtraInformation = extraInformation;
            Description = description;
        }

        public ushort VirtualKey { get; }
        public ushort MakeCode { get; }
        public uint Message { get; }
        public ushort Flags { get; }
        public uint ExtraInformation { get; }
        public string Description { get; }

        public override string ToString()
        {
            return ((Flags & 0x01) == 0 ? "down 0x" : "up 0x") + VirtualKey.ToString("X2");
        }
    }

    public class TimeSpanEvent : MacroEvent
    {
        public TimeSpanEvent(Guid id, int milliseconds)
            : base(id, MacroEventType.DELAY)
        {
            Milliseconds = milliseconds;
        }

        public int Milliseconds { get; }

        public override string ToString()
        {
            return "wait " + Milliseconds + " ms";
        }
    }
}
