/*
 * Accepts a WPF-bound value as a boolean expression only if the parser can set and simulate it;
 * any exception thrown is caught and its message becomes the error text.
 */
using RobotControl.BooleanLogicParser;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor.Validation
{
    public class Condition : ValidationRule
	{
		#region public overrides
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value != null)
			{
				try
				{
					string expr = value.ToString();
					if (expr.Length == 0)
						return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
					// invalid boolean expression?
					BooleanLogicParserFrontend parser = new BooleanLogicParserFrontend();
					parser.SetExpression(expr);
					// Errors surface only as exceptions from these two calls, which the catch
					// below turns into a failed result.
					parser.Simulate();
				}
				catch (Exception ex)
				{
					return new ValidationResult(false, ex.Message);
				}
			}
			return new ValidationResult(true, "");
		}
		#endregion
	}
}
