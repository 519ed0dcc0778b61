/*
 * Negation token with no fields; only its type carries its meaning.
 */
using RobotControl.BooleanLogicParser;

namespace RobotControl.BooleanLogicParser
{
    public class NegationToken : Token
    {
        public NegationToken() { }
    }
}
