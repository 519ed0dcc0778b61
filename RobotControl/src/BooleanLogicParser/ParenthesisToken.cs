/*
 * Open and closed parenthesis tokens share ParenthesisToken, so one type check matches either
 * side.
 */
namespace RobotControl.BooleanLogicParser
{
    public class ParenthesisToken : Token
    {
        public ParenthesisToken() { }
    }

    public class ClosedParenthesisToken : ParenthesisToken
    {
        public ClosedParenthesisToken() { }
    }

    public class OpenParenthesisToken : ParenthesisToken
    {
        public OpenParenthesisToken() { }
    }
}
