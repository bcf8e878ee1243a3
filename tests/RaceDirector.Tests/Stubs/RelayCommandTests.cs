/*
 * Checks RelayCommand from Wpf.Ui.Input: Execute runs the action only for parameters the predicate
 * accepts, and CanExecute gives the same answer.
 */
using System.Collections.Generic;
using Wpf.Ui.Input;
using Xunit;

namespace RaceDirector.Tests.Stubs
{
    public class RelayCommandTests
    {
        [Fact]
        public void ExecutesOnlyWhenThePredicateAllows()
        {
            var executed = new List<string>();
            var command = new RelayCommand<string>(executed.Add, parameter => parameter != "refused");

            command.Execute("allowed");
            command.Execute("refused");

            Assert.Equal(new[] { "allowed" }, executed);
            Assert.True(command.CanExecute("allowed"));
            Assert.False(command.CanExecute("refused"));
        }
    }
}
