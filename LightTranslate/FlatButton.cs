/*
 * A button that cannot take focus and never draws focus cues.
 */
using System.Windows.Forms;

namespace LightTranslate {
    class FlatButton : Button {
        public FlatButton() { SetStyle(ControlStyles.Selectable, false); }
        protected override bool ShowFocusCues { get { return false; } }
    }
}
