/*
 * Tests run the CreateDumpBat assembly's entry point on files written into a temporary directory
 * and check the batch script it writes. One test passes a groups file and an output path. The
 * other passes a counter list first, so the program also writes the groups file it then turns into
 * the script.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace CreateDumpBat.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory. Nothing
        /// here deletes it.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("createdumpbat").FullName;

        // Runs the program as a user does: its own entry point, the paths as arguments.
        private void Run(params string[] names)
        {
            var args = Array.ConvertAll(names, n => Path.Combine(dir, n));
            // The argument array is wrapped in an object array so it reaches Main as its single
            // string[] parameter.
            Assembly.Load("CreateDumpBat").EntryPoint.Invoke(null, new object[] { args });
        }

        private const string Pm4p2 = "%cd%\\pm4trace-2017-04-07\\pm4p2 -pm4=%cd%\\pm4\\%1.pm4 -perfper=draw ";
        private const string Flags = "-notcflush -nocbflush -nodbflush -nd -perfgz -nolog -ibsurf=256 -pcsurf=8";
        private const string Move = "move\tpm4play_perf.gz\tlogs\\%1_data\\all_counters\\hdwr_";

        [Fact]
        public void GroupsFileGivesOneCommandPerPassAndSixPerStageForSqs()
        {
            // Each line is one pass, and empty fields are skipped. The four lines expand to 1 + 6
            // + 6 + 1 commands, numbered 0 to 13.
            File.WriteAllText(Path.Combine(dir, "groups.csv"),
                "CB5,,TA12,\nSQS_PS4,SQS_PS5,\nSQS_ACC11,_A,SQS_ACC12,,\nSQC20,SQC21,\n");
            Run("groups.csv", "dump.bat");
            var lines = File.ReadAllLines(Path.Combine(dir, "dump.bat"));
            var bat = string.Join("\n", lines);

            Assert.Contains(Pm4p2 + Flags + " -perfctr=CB5 -perfctr=TA12 \n" + Move + "0.log.gz", bat);
            // An SQS line becomes six per-stage commands. PSCS with register value 00000041 is
            // command 1, and LS with 00000020 is command 6.
            Assert.Contains(Pm4p2 + " -iwr=D9E0,00000041 -wr=D9E0,00000041 " + Flags
                + " -perfctr=SQ0:4:SQ4_PSCS -perfctr=SQ1:5:SQ5_PSCS\n" + Move + "1.log.gz", bat);
            Assert.Contains(Pm4p2 + " -iwr=D9E0,00000020 -wr=D9E0,00000020 " + Flags
                + " -perfctr=SQ0:4:SQ4_LS -perfctr=SQ1:5:SQ5_LS\n" + Move + "6.log.gz", bat);
            Assert.Contains(Pm4p2 + " -iwr=D9E0,00000002 -wr=D9E0,00000002 " + Flags
                + " -perfctr=SQ0:11:SQ11_VS -perfctr=SQ1:1:SQ1_VS_A -perfctr=SQ2:12:SQ12_VS -perfctr=SQ3:1:SQ1_VS\n" + Move + "8.log.gz", bat);
            // The SQC pass sets only -iwr, puts the counters after the flags and gives each a
            // 0x000ff000 mask.
            Assert.Contains(Pm4p2 + Flags + "  -iwr=D9E0,0000007F -perfctr=SQ0:20:SQ20:0x000ff000 -perfctr=SQ1:21:SQ21:0x000ff000\n"
                + Move + "13.log.gz", bat);
            Assert.Equal(14, Array.FindAll(lines, l => l.StartsWith(Pm4p2)).Length);
            // After the numbered passes comes a per-CB run that logs instead of passing -nolog.
            Assert.Contains("-perfper=cb -notcflush -nocbflush -nodbflush -nd -perfgz -log -mar -perfctr=GRBM0:2:GRBM2\n"
                + Move + "perCB.log.gz", bat);
            Assert.Contains("call release_for_new_script\\Log2CSVMT.exe -counter_reg logs\\%1_data\\all_counters\\hdwr_0.log.gz tonga counter_op.txt", bat);
        }

        [Fact]
        public void CounterListIsGroupedIntoPassesThenIntoTheScript()
        {
            // The header row and the row marked "no" must not reach the groups file.
            File.WriteAllText(Path.Combine(dir, "counters.csv"),
                "selected,id,block,counter,name\n" +
                "no,1,CB,3,CB_PERF_SEL_X\n" +
                "yes,2,CB,5,CB_PERF_SEL_A\n" +
                "yes,3,TA,12,TA_PERF_SEL_B\n" +
                "yes,4,CB,7,CB_PERF_SEL_C\n" +
                "yes,5,SQ,13,SQ_PERF_SEL_LEVEL_WAVES\n" +
                "yes,6,SQ,100,SQC_PERF_SEL_ICACHE\n" +
                "yes,7,SQ,3,SQ_PERF_SEL_WAVES\n" +
                "yes,8,SQ,4,SQ_PERF_SEL_ITEMS\n");
            Run("counters.csv", "groups.csv", "dump.bat");

            // Plain counters are paired two to a line. SQ stage counters and SQC counters each get
            // their own line, and the accumulating counter keeps an extra empty field.
            Assert.Equal(new[] { "CB5,TA12,", "CB7,SQ3,", "SQS_PS4,", "SQS_ACC13,,", "SQC100," },
                File.ReadAllLines(Path.Combine(dir, "groups.csv")));
            var bat = File.ReadAllText(Path.Combine(dir, "dump.bat"));
            Assert.Contains(Flags + " -perfctr=CB7 -perfctr=SQ3 ", bat);
            // Environment.NewLine is used because ReadAllText keeps the file's own line endings.
            Assert.Contains("-wr=D9E0,00000008 " + Flags + " -perfctr=SQ0:4:SQ4_ES" + Environment.NewLine, bat);
            Assert.Contains("-wr=D9E0,00000041 " + Flags + " -perfctr=SQ0:13:SQ13_PSCS -perfctr=SQ1:1:SQ1_PSCS" + Environment.NewLine, bat);
            Assert.Contains("-perfctr=SQ0:100:SQ100:0x000ff000", bat);
        }
    }
}
