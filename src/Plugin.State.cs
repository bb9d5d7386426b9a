using System.Collections.Generic;

namespace MT2StartPicker
{
    public partial class Plugin
    {
        // ---------------- 选项 / options ----------------

        private List<Slot> slots = new List<Slot>();

        // ---------------- 状态 / state ----------------

        private const float TipFont = 16f; // 神器说明的字号 / artifact tooltip text size

        /// <summary>
        /// Shown in the title bar next to the panel name.
        /// </summary>
        private string ctxTitle = "";

        // 当前界面的选项 / options for the current screen
        internal List<Slot> Slots { get { return slots; } }

        /// <summary>
        /// Same instance Tick refreshes every 0.3 s; the default Context before the first refresh.
        /// </summary>
        internal Context CurrentContext { get { return ctx; } }
    }
}
