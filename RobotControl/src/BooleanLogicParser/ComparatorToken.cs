/*
 * Six comparison tokens: equal, not-equal and the four ordering relations. Each is an empty class
 * that only its type identifies, and the ComparatorToken interface lets code treat any of them as
 * a comparison.
 */
namespace RobotControl.BooleanLogicParser
{
    public class EqualToken : Token, ComparatorToken
    {
        public EqualToken() { }
    }

    public class NotEqualToken : Token, ComparatorToken
    {
        public NotEqualToken() { }
    }

    public class BiggerToken : Token, ComparatorToken
    {
        public BiggerToken() { }
    }

    public class SmallerToken : Token, ComparatorToken
    {
        public SmallerToken() { }
    }

    public class BiggerEqualToken : Token, ComparatorToken
    {
        public BiggerEqualToken() { }
    }

    public class SmallerEqualToken : Token, ComparatorToken
    {
        public SmallerEqualToken() { }
    }
}
