namespace RobotControl.BooleanLogicParser
{
    /// <summary>
    /// Base of every token of a condition text. Text is the piece of the condition the token
    /// was read from ("DIn1", "2.5", "AND", "=="); the parser reads numbers and names from it and
    /// quotes it in its error messages.
    /// </summary>
    public abstract class Token
    {
        public string Text { get; internal set; } = "";
    }

    /// <summary>
    /// Marks the tokens that compare two values: ==, !=, &gt;, &lt;, &gt;=, &lt;=.
    /// </summary>
    public interface ComparatorToken { }

    /// <summary>
    /// Marks the tokens that join two conditions: AND, OR.
    /// </summary>
    public interface OperatorToken { }
}
