using System;
using System.Linq;
using System.IO;

namespace SVNCleaner
{
    class Program
    {
        static void Main(string[] args)
        {
            string error_log_name;
            string error_log_path;
            StreamWriter error_log_stream;
            try
            {
                // 0) Check proper number of arguments
                if (args.Length != 2)
                {
                    Console.WriteLine("Please have only 2 arguments, the operation to be performed and the directory path.");
                    return;
                }

                // 1) Check valid directory
                if (!Directory.Exists(args[1]))
                {
                    Console.WriteLine("The argument provided wasn't a valid directory");
                    return;
                }

                // 2) Determine which command the user wients to execute
                switch (args[0])
                {
                    case "-removeallsvn":
                        RemoveAllSvn(args[1]);
                        break;

                    case "-removeallbutrootsvn":
                        RemoveAllFilesButRootSvn(args[1]);
                        break;

                    case "-removerepofiles":
                        RemoveAllRepoFiles(args[1]);
                        break;

                    default:
                        Console.WriteLine("Invalid action parameter, please use one of the following...\n-removeallsvn\n-removeallbutrootsvn\n-removerepofiles");
                        return;
                }
                // This message is printed for every successful command, not only -removeallsvn.
                Console.WriteLine("Successfully removed all .svn folders from directory");
            }
            catch (Exception e)
            {
                // The error is shown and the exit code marks the failure; the log keeps the details
                Console.WriteLine("The action failed: " + e.Message);
                Environment.ExitCode = 1;
                // The log is named after the last path segment, leading backslash included, so
                // "C:\work\proj" logs to "\proj.txt" inside the log folder.
                error_log_name = Path.DirectorySeparatorChar + Path.GetFileName(args[1]) + ".txt";
                error_log_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar + "SVN Cleaner" + Path.DirectorySeparatorChar + "Logs";
                try
                {
                    if (!Directory.Exists(error_log_path))
                    {
                        Directory.CreateDirectory(error_log_path);
                    }
                    // Opened in append mode so each failure adds an entry instead of replacing older
                    // ones.
                    error_log_stream = new StreamWriter(error_log_path + Path.DirectorySeparatorChar + error_log_name, true);
                }
                catch (UnauthorizedAccessException log_error)
                {
                    // A user without the rights to write under Program Files gets the message above alone
                    Console.WriteLine("The error log couldn't be written: " + log_error.Message);
                    return;
                }
                error_log_stream.WriteLine(Environment.NewLine + DateTime.Now.ToString());
                error_log_stream.WriteLine("Message: " + e.Message);
                error_log_stream.WriteLine("Source: " + e.Source);
                error_log_stream.WriteLine("StackTrace: " + e.StackTrace);
                error_log_stream.Close();
            }
        }
        
        // -removeallsvn
        // Removes all occurances of ANY .svn folder
        //       ***NOTE: should only be done after all commits are complete
        //       ***      make sure to also clean any super folders (ones that have several .svn subfolders)
        private static void RemoveAllSvn(string directory)
        {

            // 0) Clear the attributes of all files inside .svn folders so they can be deleted
            string[] files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                if (file.Contains(Path.DirectorySeparatorChar + ".svn"))
                {
                    // Files inside .svn folders are cleared to Normal so the recursive delete
                    // below isn't stopped by read-only files.
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }

            // 1) Get all instances of .svn folders and delete them
            string[] subdirs = Directory.GetDirectories(directory, "*.svn", SearchOption.AllDirectories);
            foreach (string subdir in subdirs)
            {
                // The folder list is taken before any delete, so a .svn folder nested in one
                // already removed is gone by now and must be skipped.
                if (Directory.Exists(subdir))
                {
                    Directory.Delete(subdir, true);
                }
            }
        }

        // -removeallbutrootsvn
        // ***NOTE: should only be done on a super folder that has several .svn folders
        private static void RemoveAllFilesButRootSvn(string directory)
        {
            // 0) Check if than is a root .svn folder in the directory
            if (Directory.GetDirectories(directory, "*.svn", SearchOption.TopDirectoryOnly).Length != 1)
            {
                return;
            }

            // 1) Get all files in the directory EXCEPT the root .svn folder and delete them
            string[] files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // A plain, case-sensitive text match against the path as typed decides what counts
                // as inside the root .svn folder.
                if (!file.Contains(Path.Combine(directory, ".svn")))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
            }

            // 2) Get all subdirectories of the super folder except the root .svn folder and delete them
            string[] subdirs = Directory.GetDirectories(directory, "*", SearchOption.AllDirectories);
            foreach (string subdir in subdirs)
            {
                // Parents are listed before their children, so children may already be gone when
                // reached.
                if (Directory.Exists(subdir) && !subdir.Contains(Path.Combine(directory, ".svn")))
                {
                    Directory.Delete(subdir, true);
                }
            }
        }

        // -removerepofiles
        // Reset any files that are not commit ready, so remove them entirely from the directory
        private static void RemoveAllRepoFiles(string directory)
        {
            // 0) Get all .svn subdirectories
            string[] subdirs = Directory.GetDirectories(directory, "*.svn", SearchOption.AllDirectories);
            foreach (string subdir in subdirs)
            {
                // 1) Go into each subdir's .svn\text-base folder and get all files in there
                string[] file_paths = Directory.GetFiles(subdir + Path.DirectorySeparatorChar + "text-base");
                foreach (string file_path in file_paths)
                {
                    // 2) Create a new file_name by getting rid of the .svn-base suffix
                    string file_path_desired = file_path.Substring(file_path.LastIndexOf(Path.DirectorySeparatorChar), file_path.IndexOf(".svn-base") - file_path.LastIndexOf(Path.DirectorySeparatorChar));

                    // 3) Remove the working copy of that file from the directory
                    File.Delete( subdir.Substring(0, subdir.IndexOf(Path.DirectorySeparatorChar + ".svn")) + Path.DirectorySeparatorChar + file_path_desired );
                }
            }
        }
    }
}
