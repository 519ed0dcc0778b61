/*
 * OR and AND tokens, empty classes grouped by the OperatorToken interface.
 */
namespace RobotControl.BooleanLogicParser
{
    public class OrToken : Token, OperatorToken
    {
        public OrToken() { }
    }

    public class AndToken : Token, OperatorToken
    {
        public AndToken() { }
    }
}
