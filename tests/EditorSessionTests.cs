/*
 * Checks three parts of the editor session: the gate that decides when a native popup menu window
 * may be marked, the example program opening its menu window, and the card helpers that size
 * pixels by DPI. The gate test moves a local clock through Begin, Initialize, TryMark and End, so
 * each assertion depends on the steps before it.
 */
using System;
using System.Drawing;
using MasterCalculator.EditorSession;
using Xunit;

namespace MasterCalculator.Tests
{
    public class EditorSessionTests
    {
        static readonly IntPtr Window = new IntPtr(10), Menu = new IntPtr(20);

        static NativePopupPaintCandidate Candidate()
        {
            return new NativePopupPaintCandidate { Window = Window, Menu = Menu, Process = 1, Thread = 2, ClassName = "#32768", Exists = true, Visible = true, MenuInfoValid = true, MenuAllowed = true };
        }

        [Fact]
        public void GateLetsANewMenuWindowThroughOncePerOpeningAfterTheDelay()
        {
            long now = 1000;
            // The clock delegate reads the local now, so raising now moves the gate's time. Marks
            // fail until now has grown by the 300 passed here.
            var gate = new NativePopupPaintGate(1, 2, () => now, 300);
            Assert.False(gate.TryMark(Candidate()));
            // Windows passed to Begin count as already present, so candidate 99 is later not
            // eligible.
            gate.Begin(new[] { new IntPtr(99) });
            gate.Initialize(Menu);
            Assert.True(gate.IsEligible(Candidate()));
            Assert.False(gate.TryMark(Candidate()));
            now += 300;
            Assert.True(gate.TryMark(Candidate()));
            Assert.False(gate.TryMark(Candidate()));
            // Opening the menu again is a new generation, marked once more after its own delay.
            gate.Initialize(Menu); now += 300;
            Assert.Equal(2, gate.Generation(Menu));
            Assert.True(gate.TryMark(Candidate()));
            var other = Candidate(); other.ClassName = "#32770";
            Assert.False(gate.IsEligible(other));
            var before = Candidate(); before.Window = new IntPtr(99);
            Assert.False(gate.IsEligible(before));
            gate.End();
            Assert.False(gate.IsEligible(Candidate()));
            Assert.Equal(-1, gate.MillisecondsUntilDue(Menu));
        }

        [Fact]
        public void ExampleWindowOpensWithItsMenu()
        {
            string[] windows;
            Programs.Run(System.IO.Path.Combine(Stubs.Repository, "out", "Exemplos", "MasterCalculator.EditorSession.Exemplo.exe"), out windows, 1500);
            Assert.Contains("MasterCalculator — Menu do editor", Assert.Single(windows));
        }

        [Fact]
        public void CardsScaleWithDpiWithinLimits()
        {
            // 72 DPI still gives 56, so the result does not drop below the 96 DPI size. 192
            // doubles it to 112, and 1000 stops at 224, four times 56.
            Assert.Equal(56, SubmenuCard.Scale(56, 72));
            Assert.Equal(112, SubmenuCard.Scale(56, 192));
            Assert.Equal(224, SubmenuCard.Scale(56, 1000));
            Assert.Equal(new Size(340, 56), SubmenuCard.Measure(100, 20, false, 96));
            Assert.Equal(18, SubmenuCard.Measure(100, 20, true, 96).Height);
            Assert.Throws<ArgumentOutOfRangeException>(() => SubmenuCard.Measure(40000, 20, false, 96));
            Assert.Equal(Rectangle.FromLTRB(56, 12, 324, 44), SubmenuCard.Content(new Rectangle(0, 0, 340, 56), false, 96));
        }
    }
}
