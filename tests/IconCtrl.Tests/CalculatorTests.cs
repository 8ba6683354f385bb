using Xunit;

namespace IconCtrl.Tests
{
    public class CalculatorTests
    {
        // Calc.Convert: a parameter with "$" goes to the infix Calculator with the bound value.
        [Fact]
        public void InfixCalculatesBoundValueAsCalcCallsIt()
        {
            Assert.Equal(6.0, new Calculator().Calculate(null, "3", "$*2"));
        }

        [Fact]
        public void InfixOperatorsHaveNoPrecedenceAndApplyRightToLeft()
        {
            Assert.Equal(9.0, new Calculator().Calculate(null, "3", "$*2+1"));
            Assert.Equal(2.0, new Calculator().Calculate(null, "3", "$-1"));
            Assert.Equal(2.0, new Calculator().Calculate(null, "8", "$/4"));
            // A "-" with no number pending starts a negative number.
            Assert.Equal(-6.0, new Calculator().Calculate(null, "3", "$*-2"));
            // After ")" or a space a "-" is the operator.
            Assert.Equal(2.0, new Calculator().Calculate(null, "3", "($)-1"));
            Assert.Equal(2.0, new Calculator().Calculate(null, "3", "$ -1"));
        }

        [Fact]
        public void InfixTakesMoreThanFourOperands()
        {
            Assert.Equal(7.0, new Calculator().Calculate(null, "3", "$+1+1+1+1"));
        }

        [Fact]
        public void InfixParenthesesCloseAGroup()
        {
            Assert.Equal(8.0, new Calculator().Calculate(null, "3", "($+1)*2"));
            // Spaces and underscores are dropped.
            Assert.Equal(8.0, new Calculator().Calculate(null, "3", "( $ + 1 )_*_2"));
        }

        // MCalc.Convert passes the bound values and an empty value.
        [Fact]
        public void InfixReadsIndexedValuesAsMCalcPassesThem()
        {
            object[] values = { "2", "5", "" };
            Assert.Equal(7.0, new Calculator().Calculate(values, "", "$1+$2"));
            Assert.Equal(2.0, new Calculator().Calculate(values, "", "$1+$3"));
            Assert.Equal(0.0, new Calculator().Calculate(values, "", "$"));
        }

        [Fact]
        public void EmptyValueGivesZero()
        {
            Assert.Equal(0.0, new Calculator().Calculate(null, "", "$*2"));
            Assert.Equal(0.0, new RPNCalculator().Calculate(null, "", "2 *"));
            Assert.Equal(0.0, new RPNCalculator().ReverseCalculate(null, null, "2 *"));
            Assert.Equal(0.0, new RPNCalculator().Calculate(new object[] { "1" }, "", ""));
        }

        // Calc.Convert: a parameter without "$" is postfix, applied to the bound value.
        [Fact]
        public void PostfixCalculatesFromBoundValue()
        {
            Assert.Equal(7.0, new RPNCalculator().Calculate(null, "3", "2 * 1 +"));
            Assert.Equal(15.0, new RPNCalculator().Calculate(null, "5", "1 2 3 4 + + + +"));
        }

        [Fact]
        public void PostfixWithoutExpressionKeepsTheValue()
        {
            Assert.Equal(3.0, new RPNCalculator().Calculate(null, "3", ""));
            Assert.Equal(3.0, new RPNCalculator().Calculate(null, "3", null));
            Assert.Equal(3.0, new RPNCalculator().ReverseCalculate(null, "3", ""));
            Assert.Equal(3.0, new RPNCalculator().ReverseCalculate(null, "3", null));
        }

        // One converter call after another on the same calculator.
        [Fact]
        public void PostfixCalculatorCanBeReused()
        {
            RPNCalculator c = new RPNCalculator();
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(7.0, c.Calculate(null, "3", "2 * 1 +"));
                Assert.Equal(3.0, c.ReverseCalculate(null, "7", "2 * 1 +"));
            }
        }

        // Calc.ConvertBack undoes the postfix operations from the last to the first.
        [Fact]
        public void PostfixReverseUndoesCalculate()
        {
            Assert.Equal(3.0, new RPNCalculator().ReverseCalculate(null, "7", "2 * 1 +"));
            Assert.Equal(3.0, new RPNCalculator().ReverseCalculate(null, "-3.5", "10 - 2 /"));
            // With values, the value is undone back to the first operand.
            Assert.Equal(2.0, new RPNCalculator().ReverseCalculate(new object[] { "2", "5" }, "7", "@1 @2 +"));
        }

        [Fact]
        public void PostfixOperatorsTakeTheirOperandsInOrder()
        {
            Assert.Equal(-7.0, new RPNCalculator().Calculate(null, "3", "10 -"));
            Assert.Equal(0.5, new RPNCalculator().Calculate(null, "3", "6 /"));
        }

        [Fact]
        public void PostfixAtPushesValueAndIndexedAtReadsValues()
        {
            Assert.Equal(6.0, new RPNCalculator().Calculate(null, "3", "@ +"));
            object[] values = { "2", "5" };
            Assert.Equal(7.0, new RPNCalculator().Calculate(values, "", "@1 @2 +"));
        }
    }
}
