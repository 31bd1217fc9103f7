/*
 * Tests fdpredeploy in two ways: by calling its static methods directly, and by running the built
 * assembly under dotnet with APSTHOME pointing at a fresh temporary home. Each test makes its own
 * home with a hydra subfolder, so no two tests share files. The process tests wait for exit, then
 * check the exit code, the log and the files the commands write. Commands go through /bin/sh, so
 * these tests need a POSIX shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace fdpredeploy.tests
{
    public class ProgramTests
    {
        //  a new home folder with hydra/ in it
        private static string makeHome()
        {
            // The "N" format is 32 hex digits with no dashes, so each call gets a new folder;
            // nothing here deletes it afterward.
            string home = Path.Combine(Path.GetTempPath(), "fdpredeploy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "hydra"));
            return home;
        }

        //  start the built fdpredeploy with APSTHOME set to home
        private static int startProgram(string home)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet");
            psi.ArgumentList.Add(typeof(Program).Assembly.Location);
            // Only the child's environment gets APSTHOME; the test process keeps its own.
            psi.Environment["APSTHOME"] = home;
            Process p1 = Process.Start(psi);
            p1.WaitForExit();
            return p1.ExitCode;
        }

        [Fact]
        public void runEXE_waits_in_workDir_and_returns_exit_code()
        {
            string dir = makeHome();
            // The shell touches "ran" in its working directory, so the file appearing in dir shows
            // that runEXE used dir, and exit 3 shows that the code is passed back.
            Assert.Equal(3, Program.runEXE("/bin/sh", "-c \"touch ran; exit 3\"", dir, "true", ""));
            Assert.True(File.Exists(Path.Combine(dir, "ran")));
        }

        [Theory]
        [InlineData("/bin/sh", "false")]        //  not waited for
        [InlineData("/no/such/exe", "true")]    //  can't start
        public void runEXE_returns_minus_one_without_exit_code(string exe, string wait)
        {
            // Both rows expect -1: with wait "false" no exit code is read, and a missing exe never
            // starts.
            Assert.Equal(-1, Program.runEXE(exe, "-c \"exit 3\"", "", wait, ""));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<predeploy><other/></predeploy>")]
        public void doPreDeploy_without_runExe_returns_minus_one(string xml)
        {
            string home = makeHome();
            // For null, predeploy.xml stays absent; the other row has the file but no runExe
            // element.
            if (xml != null)
            {
                File.WriteAllText(Path.Combine(home, "hydra", "predeploy.xml"), xml);
            }
            Assert.Equal(-1, Program.doPreDeploy(home));
        }

        [Fact]
        public void log_over_30M_is_deleted_at_start()
        {
            string home = makeHome();
            string log = Path.Combine(home, "fdpredeploy.log");
            using (FileStream fs = File.Create(log))
            {
                // 31 MiB is over the 30M limit; a log starting with "[fdpredeploy]" shows the old
                // content was removed, not appended to.
                fs.SetLength(31 * 1024 * 1024);
            }
            Assert.Equal(0, startProgram(home));
            Assert.StartsWith("[fdpredeploy]", File.ReadAllText(log));
        }

        [Fact]
        public void predeploy_items_run_through_FDU_in_order()
        {
            string home = makeHome();
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "FDU")))
            {
                File.Copy(f, Path.Combine(home, Path.GetFileName(f)));
            }
            string outTxt = Path.Combine(home, "out.txt");
            File.WriteAllText(Path.Combine(home, "hydra", "predeploy.xml"), string.Format(
                "<predeploy><runExe>" +
                "<item cmd='/bin/sh' param='-c \"echo first &gt;&gt; {0}\"' wait='true'/>" +
                "<item cmd='/no/such/cmd' wait='true'/>" +
                "<item cmd='%FDPREDEPLOY_TEST_BIN%/sh' param='-c \"echo second &gt;&gt; {0}\"' wait='true'/>" +
                "</runExe></predeploy>", outTxt));
            // Set before startProgram so the child inherits it; the third item finds /bin/sh only
            // if %FDPREDEPLOY_TEST_BIN% is expanded.
            Environment.SetEnvironmentVariable("FDPREDEPLOY_TEST_BIN", "/bin");

            Assert.Equal(0, startProgram(home));
            // The failing middle item must not stop the third, and the items must run in order.
            Assert.Equal("first\nsecond\n", File.ReadAllText(outTxt));
            Assert.Contains("/no/such/cmd is not exist", File.ReadAllText(Path.Combine(home, "fdpredeploy.log")));
        }
    }
}
