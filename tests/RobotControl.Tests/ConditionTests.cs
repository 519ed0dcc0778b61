/*
 * Runs condition strings through BooleanLogicParserFrontend, setting each with SetExpression and
 * evaluating it with Simulate, and checks the result for well-formed expressions and a
 * FormatException for malformed ones.
 */
using RobotControl.BooleanLogicParser;
using Xunit;

namespace RobotControl.Tests;

/// <summary>The condition parser that checks the conditions of program commands (ProgramEditor/Validation/Condition.cs).</summary>
public class ConditionTests
{
    /// <summary>
    /// A new parser per call, so no state from one expression reaches the next.
    /// </summary>
    private static bool Simulate(string expression)
    {
        var parser = new BooleanLogicParserFrontend();
        parser.SetExpression(expression);
        return parser.Simulate();
    }

    [Theory]
    [InlineData("DIn1 OR NOT GSig3", true)]
    [InlineData("counter >= 0 AND pos.x <> 2.5", true)]
    [InlineData("!DIn1 && (GSig2 || DOut5)", false)]
    [InlineData("DIn1 == false", true)]
    public void Condition_IsParsedAndEvaluated(string expression, bool expected)
    {
        Assert.Equal(expected, Simulate(expression));
    }

    [Theory]
    [InlineData("(DIn1")]
    [InlineData("DIn1 AND")]
    [InlineData("5")]
    [InlineData("true > 1")]
    [InlineData("DIn1 $ 2")]
    [InlineData("DIn1 DIn2")]
    public void MalformedCondition_IsReported(string expression)
    {
        // Each case breaks a different rule: an unclosed bracket, a missing operand, a bare
        // number, true compared with a number, an unknown operator sign, and two operands with no
        // operator between them.
        Assert.Throws<FormatException>(() => Simulate(expression));
    }
}
