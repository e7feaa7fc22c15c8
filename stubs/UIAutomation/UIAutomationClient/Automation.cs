/*
 * Stand-in for the UIAutomationClient members that App.Capture calls, which Mono lacks. An element
 * is a top-level X window (the one at a point, or the focused one); its ProcessId is the pid of the
 * X client that owns it, it is never a password field and it has no parent. Its TextPattern
 * selection is the X PRIMARY selection when a window of the same process owns that selection, read
 * through Debian's xclip, and is empty otherwise. X11 gives a selection no surrounding text, so
 * moving a range's endpoints leaves its text as it is.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
    static class X11
    {
        [DllImport("libX11.so.6")] public static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] public static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] public static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] public static extern bool XTranslateCoordinates(IntPtr display, IntPtr source, IntPtr destination, int x, int y, out int destinationX, out int destinationY, out IntPtr child);
        [DllImport("libX11.so.6")] public static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] public static extern IntPtr XGetSelectionOwner(IntPtr display, IntPtr selection);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        public static int Pid(IntPtr window) { uint pid; GetWindowThreadProcessId(window, out pid); return (int)pid; }
    }

    public sealed class AutomationElement
    {
        readonly IntPtr window;
        AutomationElement(IntPtr window) { this.window = window; }

        public struct AutomationElementInformation
        {
            readonly int processId;
            internal AutomationElementInformation(int processId) { this.processId = processId; }
            public bool IsPassword { get { return false; } }
            public int ProcessId { get { return processId; } }
        }

        public static AutomationElement FromPoint(Point pt)
        {
            IntPtr display = X11.XOpenDisplay(IntPtr.Zero), child = IntPtr.Zero;
            if (display == IntPtr.Zero) throw new ElementNotAvailableException();
            try
            {
                int x, y;
                IntPtr root = X11.XDefaultRootWindow(display);
                X11.XTranslateCoordinates(display, root, root, (int)pt.X, (int)pt.Y, out x, out y, out child);
            }
            finally { X11.XCloseDisplay(display); }
            if (child == IntPtr.Zero) throw new ElementNotAvailableException();
            return new AutomationElement(child);
        }

        public static AutomationElement FocusedElement
        {
            get
            {
                IntPtr window = X11.GetForegroundWindow();
                if (window == IntPtr.Zero) throw new ElementNotAvailableException();
                return new AutomationElement(window);
            }
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(X11.Pid(window)); } }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Every element reports TextPattern support in this stub, whereas UI Automation
            // returns false for an element that does not support the pattern.
            patternObject = pattern == TextPattern.Pattern ? new TextPattern(this) : null;
            return patternObject != null;
        }

        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right);
            return left.window == right.window;
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }
        public override bool Equals(object obj) { return this == obj as AutomationElement; }
        public override int GetHashCode() { return window.GetHashCode(); }
    }

    public class ElementNotAvailableException : InvalidOperationException { }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        public static readonly TreeWalker RawViewWalker = new TreeWalker();

        // A top-level window is the whole element tree here.
        public AutomationElement GetParent(AutomationElement element) { return null; }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("TextPatternIdentifiers.Pattern");
        readonly AutomationElement element;
        internal TextPattern(AutomationElement element) { this.element = element; }

        public TextPatternRange[] GetSelection()
        {
            IntPtr display = X11.XOpenDisplay(IntPtr.Zero), owner = IntPtr.Zero;
            if (display == IntPtr.Zero) return new TextPatternRange[0];
            try { owner = X11.XGetSelectionOwner(display, X11.XInternAtom(display, "PRIMARY", false)); }
            finally { X11.XCloseDisplay(display); }
            if (owner == IntPtr.Zero || X11.Pid(owner) != element.Current.ProcessId) return new TextPatternRange[0];
            var read = new ProcessStartInfo("xclip", "-o -selection primary") { UseShellExecute = false, RedirectStandardOutput = true };
            read.StandardOutputEncoding = System.Text.Encoding.UTF8;
            using (var xclip = Process.Start(read))
            {
                string text = xclip.StandardOutput.ReadToEnd();
                xclip.WaitForExit();
                return xclip.ExitCode == 0 && text.Length > 0 ? new[] { new TextPatternRange(text) } : new TextPatternRange[0];
            }
        }
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        readonly string text;
        internal TextPatternRange(string text) { this.text = text; }

        /// <summary>
        /// Any negative maxLength returns the whole text here; UI Automation takes only -1 for that
        /// and throws ArgumentOutOfRangeException for values below it.
        /// </summary>
        public string GetText(int maxLength) { return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text; }
        public TextPatternRange Clone() { return new TextPatternRange(text); }
        /// <summary>
        /// Returns 0 for every count, reporting no units moved, whereas UI Automation returns how
        /// many units the endpoint actually moved.
        /// </summary>
        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) { return 0; }
    }
}
