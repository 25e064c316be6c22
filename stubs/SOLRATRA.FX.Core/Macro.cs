// Stand-in for the host SDK's SOLRATRA.FX.Core.Macro: the macro contracts and the key actions the host hands in.
using System.Collections.Generic;
using AWCC.Macro.Engine;
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Macro
{
    public interface IMacroManager
    {
        Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal);
    }

    public interface IMacroModeProvider
    {
        int CurrentMode { get; }
        int MacroModesCount { get; }
        Result SetMode(int modeId);
    }

    public class ActionPerKey
    {
        public int KeyID { get; set; }
        public IList<ActionPerMode> ActionPerMode { get; set; } = new List<ActionPerMode>();
    }

    public class ActionPerMode
    {
        public int ModeID { get; set; }
        public KeyAction Macro { get; set; }
    }

    public class KeyAction
    {
        public ActionType ActionType { get; set; }
        public RepeatOption RepeatOption { get; set; }
        public int MaxRepeatCount { get; set; }
        public IList<MacroEvent> Events { get; set; } = new List<MacroEvent>();
    }

    public class Keystroke : KeyAction
    {
        public Keystroke()
        {
            ActionType = ActionType.KEYSTROKE;
        }

        public int Delay { get; set; }
    }

    public class Macro : KeyAction
    {
        public Macro()
        {
            ActionType = ActionType.MACRO;
        }
    }
}
