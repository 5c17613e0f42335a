/*
 * Tests drive the SVNCleaner program through its assembly entry point, capturing what it prints,
 * against a fresh temporary directory that xUnit's per-test class instance creates and deletes.
 * Most tests build a small working copy with read-only pristine copies under .svn/text-base and a
 * nested sub working copy, run one action, then compare the surviving files as sorted relative
 * paths. Run swaps the process-wide Console.Out and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SVNCleaner.Tests
{
    // All tests stay in this one class, since they share Console.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Kept in ordinal order so it compares directly with what Files returns; a.txt, b.txt and
        /// sub/c.txt have pristine copies, new.txt has none.
        /// </summary>
        private static readonly string[] working_copy_files = { ".svn/text-base/a.txt.svn-base", ".svn/text-base/b.txt.svn-base", "a.txt", "b.txt", "new.txt", "sub/.svn/text-base/c.txt.svn-base", "sub/c.txt" };
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        private readonly string root_directory = Path.Combine(Path.GetTempPath(), "svncleaner-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(root_directory);
        }

        public void Dispose()
        {
            Directory.Delete(root_directory, true);
        }

        // Runs the program through its entry point and returns what it printed
        private static string Run(params string[] args)
        {
            TextWriter console_out = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object array so it reaches the static entry
                // point as its single string[] parameter, not as the parameter list itself.
                Assembly.Load("SVNCleaner").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so a failing run doesn't leave later tests writing into a
                // dead StringWriter.
                Console.SetOut(console_out);
            }
            return output.ToString();
        }

        // Makes a working copy whose pristine copies in .svn/text-base are read-only
        private static void MakeWorkingCopy(string directory)
        {
            foreach (string file in working_copy_files)
            {
                string file_path = Path.Combine(directory, file);
                // Creates intermediate folders such as sub/.svn/text-base before the file is
                // written.
                Directory.CreateDirectory(Path.GetDirectoryName(file_path));
                // Each file holds its own relative path as content.
                File.WriteAllText(file_path, file);
                if (file.EndsWith(".svn-base"))
                {
                    // Read-only pristine copies make every delete action cope with the read-only
                    // attribute.
                    File.SetAttributes(file_path, FileAttributes.ReadOnly);
                }
            }
        }

        private static string[] Files(string directory)
        {
            // Relative paths with '/' separators in ordinal order make expected arrays
            // platform-independent.
            return Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(directory, file).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(file => file, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void RemoveAllSvnRemovesEverySvnFolderAndKeepsTheWorkingFiles()
        {
            MakeWorkingCopy(root_directory);

            string output = Run("-removeallsvn", root_directory);

            Assert.Contains("Successfully removed all .svn folders from directory", output);
            // Covers the nested sub/.svn as well as the root one.
            Assert.Empty(Directory.GetDirectories(root_directory, ".svn", SearchOption.AllDirectories));
            Assert.Equal(new[] { "a.txt", "b.txt", "new.txt", "sub/c.txt" }, Files(root_directory));
        }

        [Fact]
        public void ArgumentChecksPrintTheirMessagesAndDeleteNothing()
        {
            MakeWorkingCopy(root_directory);

            // No arguments at all gives zero arguments, not two.
            Assert.Contains("Please have only 2 arguments", Run());
            Assert.Contains("The argument provided wasn't a valid directory", Run("-removeallsvn", Path.Combine(root_directory, "missing")));
            // "-removeall" is a prefix of real actions but must still be rejected.
            string output = Run("-removeall", root_directory);
            Assert.Contains("Invalid action parameter", output);
            Assert.DoesNotContain("Successfully", output);
            // Every original file, pristine copies included, is still present.
            Assert.Equal(working_copy_files, Files(root_directory));
        }

        [Fact]
        public void RemoveAllButRootSvnKeepsOnlyTheRootSvnFolder()
        {
            string directory = Path.Combine(root_directory, "copy");
            MakeWorkingCopy(directory);

            // The folder above the working copy has no root .svn folder of its own
            Run("-removeallbutrootsvn", root_directory);
            // Nothing is deleted, including copy/.svn and copy/sub/.svn.
            Assert.Equal(working_copy_files.Select(file => "copy/" + file), Files(root_directory));

            Run("-removeallbutrootsvn", directory);
            Assert.Equal(new[] { ".svn/text-base/a.txt.svn-base", ".svn/text-base/b.txt.svn-base" }, Files(directory));
            // The sub folder is gone entirely, leaving .svn as the only subfolder.
            Assert.Equal(new[] { Path.Combine(directory, ".svn") }, Directory.GetDirectories(directory));

            // A directory typed with a trailing separator keeps its root .svn folder too
            string typed_directory = Path.Combine(root_directory, "typed") + Path.DirectorySeparatorChar;
            MakeWorkingCopy(typed_directory);
            Run("-removeallbutrootsvn", typed_directory);
            Assert.Equal(new[] { ".svn/text-base/a.txt.svn-base", ".svn/text-base/b.txt.svn-base" }, Files(typed_directory));
        }

        [Fact]
        public void RemoveRepoFilesDeletesTheFilesThatHavePristineCopies()
        {
            MakeWorkingCopy(root_directory);

            Run("-removerepofiles", root_directory);

            // Only files with a pristine copy go; new.txt and everything under .svn stay.
            Assert.Equal(new[] { ".svn/text-base/a.txt.svn-base", ".svn/text-base/b.txt.svn-base", "new.txt", "sub/.svn/text-base/c.txt.svn-base" }, Files(root_directory));
        }

        [Fact]
        public void ErrorsAreAppendedToTheLogNamedAfterTheDirectory()
        {
            char separator = Path.DirectorySeparatorChar;
            // The test expects the log named after root_directory's last segment, for example
            // svncleaner-<32 hex digits>.txt, under this path built with the same doubled
            // separator.
            string log_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + separator + "SVN Cleaner" + separator + "Logs" + separator + separator + Path.GetFileName(root_directory) + ".txt";
            // A .svn folder with no text-base makes the action fail on .svn/text-base, whose path
            // the logged message must contain.
            Directory.CreateDirectory(Path.Combine(root_directory, ".svn"));
            try
            {
                Run("-removerepofiles", root_directory);
                Run("-removerepofiles", root_directory);

                string[] messages = File.ReadAllLines(log_file).Where(line => line.StartsWith("Message: ")).ToArray();
                // Two runs give two messages, so the log is appended to rather than overwritten.
                Assert.Equal(2, messages.Length);
                Assert.All(messages, message => Assert.Contains(Path.Combine(root_directory, ".svn", "text-base"), message));

                // A log that can't be written leaves the error on the console, with no crash
                File.Delete(log_file);
                // A folder at the log's path stops the log being written.
                Directory.CreateDirectory(log_file);
                string output = Run("-removerepofiles", root_directory);
                Assert.Contains("The action failed: Could not find a part of the path", output);
                Assert.Contains("The error log couldn't be written", output);
            }
            finally
            {
                // Removes whichever of the folder or file the test left at the log path.
                if (Directory.Exists(log_file))
                {
                    Directory.Delete(log_file);
                }
                File.Delete(log_file);
            }
        }
    }
}
