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
        private static readonly string[] working_copy_files = { ".svn/text-base/a.txt.svn-base", ".svn/text-base/b.txt.svn-base", "a.txt", "b.txt", "new.txt", "sub/.svn/text-base/c.txt.svn-base", "sub/c.txt" };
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
                Assembly.Load("SVNCleaner").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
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
                Directory.CreateDirectory(Path.GetDirectoryName(file_path));
                File.WriteAllText(file_path, file);
                if (file.EndsWith(".svn-base"))
                {
                    File.SetAttributes(file_path, FileAttributes.ReadOnly);
                }
            }
        }

        private static string[] Files(string directory)
        {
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
            Assert.Empty(Directory.GetDirectories(root_directory, ".svn", SearchOption.AllDirectories));
            Assert.Equal(new[] { "a.txt", "b.txt", "new.txt", "sub/c.txt" }, Files(root_directory));
        }

        [Fact]
        public void ArgumentChecksPrintTheirMessagesAndDeleteNothing()
        {
            MakeWorkingCopy(root_directory);

            Assert.Contains("Please have only 2 arguments", Run());
            Assert.Contains("The argument provided wasn't a valid directory", Run("-removeallsvn", Path.Combine(root_directory, "missing")));
            string output = Run("-removeall", root_directory);
            Assert.Contains("Invalid action parameter", output);
            Assert.DoesNotContain("Successfully", output);
            Assert.Equal(working_copy_files, Files(root_directory));
        }
    }
}
