/*
 * Operand tokens with no fields. TrueToken and FalseToken share BooleanValueToken, so one type
 * check matches either boolean, while VariableToken and NumberToken stand alone.
 */
namespace RobotControl.BooleanLogicParser
{
    public class BooleanValueToken : Token
    {
        public BooleanValueToken() { }
    }

    public class VariableToken : Token
    {
        public VariableToken() { }
    }

    public class NumberToken : Token
    {
        public NumberToken() { }
    }

    public class FalseToken : BooleanValueToken
    {
        public FalseToken() { }
    }

    public class TrueToken : BooleanValueToken
    {
        public TrueToken() { }
    }
}
