/*
 * Checks StateMachine's call order with a recorder state that appends its name and hook to the
 * owner list. Changing the state exits the old state before entering the new one, and update runs
 * the global state's Excute before the current state's. Setting either state to null exits it and
 * enters nothing.
 */
using System.Collections.Generic;
using GalnoZo;
using Xunit;

namespace JalveDor.Tests
{
    public class StateMachineTests
    {
        class Recorder : State<List<string>>
        {
            readonly string name;
            public Recorder(string name) { this.name = name; }
            public override void Enter(List<string> owner) { owner.Add(name + ".Enter"); }
            public override void Excute(List<string> owner) { owner.Add(name + ".Excute"); }
            public override void Exit(List<string> owner) { owner.Add(name + ".Exit"); }
        }

        [Fact]
        public void ChangesExitTheOldStateFirstAndUpdateRunsTheGlobalStateFirst()
        {
            var log = new List<string>();
            var machine = new StateMachine<List<string>>(log);
            machine.change_state(new Recorder("a"));
            machine.change_global_state(new Recorder("g"));
            machine.change_state(new Recorder("b"));
            machine.update();
            Assert.Equal(new[] { "a.Enter", "g.Enter", "a.Exit", "b.Enter", "g.Excute", "b.Excute" }, log);

            log.Clear();
            // Clearing the global state first puts g.Exit before b.Exit; with both null, update
            // adds nothing to the log.
            machine.change_global_state(null);
            machine.change_state(null);
            machine.update();
            Assert.Equal(new[] { "g.Exit", "b.Exit" }, log);
        }
    }
}
