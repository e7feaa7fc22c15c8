/*
 * Stand-in for the UIAutomationTypes types that App.Capture names, which Mono lacks.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation
{
    /// <summary>
    /// Lacks the Id that UI Automation's AutomationPattern carries.
    /// </summary>
    public class AutomationPattern
    {
        internal AutomationPattern(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; private set; }
    }
}

namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint { Start = 0, End = 1 }

    public enum TextUnit { Character = 0, Format = 1, Word = 2, Line = 3, Paragraph = 4, Page = 5, Document = 6 }
}
