using System;
using System.IO;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// One run of the program a job: keys and files set up, Program.Main run with /noreport, what it left read back.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Job01_DebugLogOfTheRunWhenDebugIsSet()
        {
            using (var machine = new TestMachine())
            {
                machine.Run();

                string log = File.ReadAllText(TestMachine.LogFile);
                Assert.Contains("============Begin ProductConfig", log);
                Assert.Contains("=================== End Session ===================", log);
            }
        }

        [Fact]
        public void Job05_CreatesHPSAUUID()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(@"SOFTWARE\MellaDor\System Properties");

                machine.Run();

                string uuid = TestMachine.Value(@"SOFTWARE\MellaDor\System Properties", "HPSAUUID");
                Assert.Equal(uuid.ToUpperInvariant(), uuid);
                Assert.True(Guid.TryParse(uuid, out _));
            }
        }
    }
}
