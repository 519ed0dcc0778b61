/*
 * Reads and checks the condition texts of robot programs (Loop and Wait conditions, If expressions,
 * abort conditions of moves). SetExpression splits the text into tokens, Simulate parses them and
 * evaluates the condition once with every variable at 0 (false). A malformed text throws a
 * FormatException whose message says what is wrong; the Condition validation rule shows that message.
 *
 * Grammar (keywords are case-insensitive, whitespace is free):
 *   condition  := and { (OR | ||) and }
 *   and        := unary { (AND | &&) unary }
 *   unary      := (NOT | !) unary | '(' condition ')' | value [ comparator value ]
 *   comparator := == | = | != | <> | > | < | >= | <=
 *   value      := TRUE | FALSE | number | variable
 * A number is -?digits[.digits] (invariant culture). A variable is a name such as DIn1, DOut3, GSig12
 * or a program variable (letter, '_' or '#' first, then letters, digits, '_', '-', '#', '.'); it may
 * stand alone as a condition or be compared. A number must be compared; TRUE/FALSE compare only with
 * == or != and never with a number. A comparison takes single values, so a < b < c is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RobotControl.BooleanLogicParser
{
    public class BooleanLogicParserFrontend
    {
        #region private members -----------------------------------------------
        private static readonly Regex TokenRegex = new Regex(
            @"\G\s*(?:(?<open>\()|(?<close>\))|(?<cmp>==|!=|<>|>=|<=|=|>|<)|(?<and>&&)|(?<or>\|\|)|(?<not>!)" +
            @"|(?<number>-?\d+(?:\.\d+)?(?![A-Za-z0-9_#.\-]))|(?<word>[A-Za-z_#][A-Za-z0-9_#.\-]*))",
            RegexOptions.Compiled);

        private List<Token> tokens = new List<Token>();
        private int index;
        #endregion

        #region public methods ------------------------------------------------
        /// <summary>
        /// Splits the condition into tokens. Throws a FormatException for text that is no token.
        /// </summary>
        public void SetExpression(string expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            List<Token> list = new List<Token>();
            int pos = 0;
            while (pos < expression.Length)
            {
                if (char.IsWhiteSpace(expression[pos]))
                {
                    pos++;
                    continue;
                }
                Match m = TokenRegex.Match(expression, pos);
                if (!m.Success)
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                        "Invalid character '{0}' at position {1} of the condition.", expression[pos], pos + 1));
                list.Add(CreateToken(m));
                pos = m.Index + m.Length;
            }
            tokens = list;
        }

        /// <summary>
        /// Parses the condition set by SetExpression and evaluates it with every variable at 0
        /// (false). Returns the result; throws a FormatException if the condition is malformed.
        /// </summary>
        public bool Simulate()
        {
            if (tokens.Count == 0)
                throw new FormatException("The condition is empty.");
            index = 0;
            bool result = ParseCondition();
            if (index < tokens.Count)
                throw Unexpected(tokens[index]);
            return result;
        }
        #endregion

        #region tokenizer -----------------------------------------------------
        private static Token CreateToken(Match m)
        {
            Token token;
            string text = m.Groups["cmp"].Success ? m.Groups["cmp"].Value
                : m.Groups["number"].Success ? m.Groups["number"].Value
                : m.Groups["word"].Success ? m.Groups["word"].Value
                : m.Value.Trim();

            if (m.Groups["open"].Success)
                token = new OpenParenthesisToken();
            else if (m.Groups["close"].Success)
                token = new ClosedParenthesisToken();
            else if (m.Groups["and"].Success)
                token = new AndToken();
            else if (m.Groups["or"].Success)
                token = new OrToken();
            else if (m.Groups["not"].Success)
                token = new NegationToken();
            else if (m.Groups["number"].Success)
                token = new NumberToken();
            else if (m.Groups["cmp"].Success)
            {
                switch (text)
                {
                    case "==":
                    case "=": token = new EqualToken(); break;
                    case "!=":
                    case "<>": token = new NotEqualToken(); break;
                    case ">": token = new BiggerToken(); break;
                    case "<": token = new SmallerToken(); break;
                    case ">=": token = new BiggerEqualToken(); break;
                    default: token = new SmallerEqualToken(); break;
                }
            }
            else
            {
                switch (text.ToUpperInvariant())
                {
                    case "AND": token = new AndToken(); break;
                    case "OR": token = new OrToken(); break;
                    case "NOT": token = new NegationToken(); break;
                    case "TRUE": token = new TrueToken(); break;
                    case "FALSE": token = new FalseToken(); break;
                    default: token = new VariableToken(); break;
                }
            }
            token.Text = text;
            return token;
        }
        #endregion

        #region parser --------------------------------------------------------
        private bool ParseCondition()
        {
            bool value = ParseAnd();
            while (Peek() is OrToken)
            {
                index++;
                bool right = ParseAnd();
                value = value || right;
            }
            return value;
        }

        private bool ParseAnd()
        {
            bool value = ParseUnary();
            while (Peek() is AndToken)
            {
                index++;
                bool right = ParseUnary();
                value = value && right;
            }
            return value;
        }

        private bool ParseUnary()
        {
            Token token = Next();
            if (token is NegationToken)
                return !ParseUnary();
            if (token is OpenParenthesisToken)
            {
                bool value = ParseCondition();
                if (index >= tokens.Count)
                    throw new FormatException("A closing parenthesis ')' is missing.");
                if (!(Next() is ClosedParenthesisToken))
                    throw Unexpected(tokens[index - 1]);
                return value;
            }
            if (!IsValue(token))
                throw Unexpected(token);

            if (Peek() is ComparatorToken)
            {
                Token comparator = Next();
                if (index >= tokens.Count)
                    throw new FormatException(string.Format("A value is missing after '{0}'.", comparator.Text));
                Token right = Next();
                if (!IsValue(right))
                    throw Unexpected(right);
                return Compare(token, comparator, right);
            }
            if (token is NumberToken)
                throw new FormatException(string.Format("The number '{0}' is not a condition; compare it with a value.", token.Text));
            // a variable stands for 0 (false) in the simulation
            return token is TrueToken;
        }

        private static bool Compare(Token left, Token comparator, Token right)
        {
            bool number = left is NumberToken || right is NumberToken;
            bool boolean = left is BooleanValueToken || right is BooleanValueToken;
            if (number && boolean)
                throw new FormatException(string.Format("'{0}' and '{1}' cannot be compared.", left.Text, right.Text));
            if (boolean && !(comparator is EqualToken || comparator is NotEqualToken))
                throw new FormatException(string.Format("'{0}' can only compare numbers.", comparator.Text));

            double a = ValueOf(left);
            double b = ValueOf(right);
            if (comparator is EqualToken) return a == b;
            if (comparator is NotEqualToken) return a != b;
            if (comparator is BiggerToken) return a > b;
            if (comparator is SmallerToken) return a < b;
            if (comparator is BiggerEqualToken) return a >= b;
            return a <= b;
        }

        private static double ValueOf(Token token)
        {
            if (token is NumberToken)
                return double.Parse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return token is TrueToken ? 1 : 0;
        }

        private static bool IsValue(Token token)
        {
            return token is BooleanValueToken || token is NumberToken || token is VariableToken;
        }

        private Token Peek()
        {
            return index < tokens.Count ? tokens[index] : null;
        }

        private Token Next()
        {
            if (index >= tokens.Count)
                throw new FormatException("The condition ends unexpectedly.");
            return tokens[index++];
        }

        private static FormatException Unexpected(Token token)
        {
            return new FormatException(string.Format("Unexpected '{0}' in the condition.", token.Text));
        }
        #endregion
    }
}
