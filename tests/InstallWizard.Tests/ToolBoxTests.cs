/*
 * Checks that ToolBox.SqlPasswordIsValid accepts a password with a special character and rejects
 * one lacking it.
 */
using Xunit;

namespace InstallWizard.Tests
{
    public class ToolBoxTests
    {
        [Fact]
        public void SqlPasswordIsValid_AcceptsAPasswordWithUpperLowerDigitAndOneSpecialCharacter()
        {
            Assert.True(ToolBox.SqlPasswordIsValid("Abcdefg1!"));
            Assert.False(ToolBox.SqlPasswordIsValid("Abcdefgh1"));
        }
    }
}
