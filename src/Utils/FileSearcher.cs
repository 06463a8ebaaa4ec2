/*
 * Finds the full path of a file by name by walking a fixed set of system folders and their
 * subfolders, and remembers each hit in a cache that is saved to and loaded from an XML file.
 * SearchPath either scans the folders one after another or, through SearchPathM, gives each folder
 * its own thread-pool worker and waits for all of them; the first hit stops the rest. Both routes
 * go through the recursive SearchFiles. It stops when the shared CancelRequested flag is set or
 * when 30 seconds have passed since the shared start time. These static fields, the cache list and
 * the worker bookkeeping are shared by every call in the process.
 */
namespace TordaVel.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    public class FileSearcher
    {
        /// <summary>
        /// In a 32-bit process the ProgramFiles folder reports the x86 path, so the Replace turns
        /// it into the 64-bit folder name. The recursion skips any subfolder equal to one of these
        /// entries, so the Windows entry doesn't search System32 or System a second time. With
        /// these five entries, SearchPathM starts five workers.
        /// </summary>
        private static string[] defaultDirs = new string[]
        {
            // ["C:\\Program Files (x86)"],
            Optimization.ProgramFilesx86(),
            // ["C:\\Program Files"],
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace("Program Files (x86)", "Program Files"),
            // ["C:\\Windows\\System32"],
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            // ["C:\\Windows\\System"],
            Environment.GetEnvironmentVariable("windir") + "\\" + "System",
            // ["C:\\Windows"],
            Environment.GetEnvironmentVariable("windir")
        };

        /// <summary>
        /// Checked against start each time SearchFiles is entered. Once the limit is exceeded,
        /// every further call returns null, so a search ends with whatever it had already found.
        /// </summary>
        private static int limit_ms = 30 * 1000; // 30 sec
        /// <summary>
        /// A relative name, resolved against the current directory when the file is opened. Its
        /// content is XML written by XmlSerializer.
        /// </summary>
        private static string foundFiles_FileName = "ff.bin";

        #region Properties

        /// <summary>
        /// The first read loads the cache from ff.bin. LoadFoundFiles always leaves a list, so
        /// callers can enumerate this property and then add to foundFiles without a null check.
        /// </summary>
        public static List<FileAndPath> FoundFiles
        {
            get
            {
                if (foundFiles == null)
                {
                    LoadFoundFiles();
                    return foundFiles;
                }
                return foundFiles;
            }

        }

        /// <summary>
        /// Set by Stop and cleared only by Reset. While it is set, the search entry points and
        /// every SearchFiles check return null.
        /// </summary>
        public static bool CancelRequested { get; private set; }

        /// <summary>
        /// Reference time for the 30-second limit. SearchPath resets it for each folder, while
        /// SearchPathM sets it once for the whole search.
        /// </summary>
        static DateTime start;

        static List<FileAndPath> foundFiles;

        #endregion

        #region Found files cache

        /// <summary>
        /// XmlSerializer needs the public parameterless constructor and the settable properties to
        /// read cached entries back.
        /// </summary>
        [Serializable]
        public class FileAndPath
        {
            public string Name { get; set; }
            public string Path { get; set; }

            public FileAndPath()
            {
                Name = "";
                Path = "";
            }

            public FileAndPath(string name, string path)
            {
                Name = name;
                Path = path;
            }

            /// <summary>
            /// Returns "Empty" when either field is blank. For Name "a.dll" and Path
            /// "C:\Windows\a.dll", it returns "a.dll in C:\Windows".
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return "Empty";
                }
                else
                {
                    if (string.IsNullOrEmpty(Path))
                    {
                        return "Empty";
                    }
                    else
                    {
                        return string.Format("{0} in {1}", Name, System.IO.Path.GetDirectoryName(Path));
                    }
                }
            }
        }

        public static void SaveFoundFiles(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // An empty or unloaded cache is not written, so it never replaces an existing file
            // with an empty one. Otherwise FileMode.Create truncates the file and rewrites it.
            if (foundFiles == null || foundFiles.Count < 1)
            {
                return;
            }

            try
            {
                // Get the type (for serialization function below)
                XmlSerializer s = new XmlSerializer(typeof(List<FileAndPath>));
                if (s != null)
                {
                    // create a file
                    using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        // use serializer to convert to XML
                        s.Serialize(stream, foundFiles);
                    }
                }
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }
        }

        public static void SaveFoundFiles()
        {
            SaveFoundFiles(foundFiles_FileName);
        }

        public static void LoadFoundFiles()
        {
            LoadFoundFiles(foundFiles_FileName);
        }

        public static void LoadFoundFiles(string fileName)
        {
            // create new list each time
            foundFiles = new List<FileAndPath>();

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            if (!File.Exists(fileName))
            {
                return;
            }

            try
            {
                // Get the type (for serialization function below)
                XmlSerializer s = new XmlSerializer(typeof(List<FileAndPath>));
                if (s != null)
                {
                    // open the file
                    using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        foundFiles = s.Deserialize(stream) as List<FileAndPath>;
                    }

                    if (foundFiles == null)
                    {
                        foundFiles = new List<FileAndPath>();
                    }
                }
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }
        }

        #endregion

        /// <summary>
        /// Fallback slot for a worker. search replaces it with the index carried in its work item
        /// whenever that index is within WaitHandles' range.
        /// </summary>
        static int current_handle_index = -1;

        /// <summary>
        /// Worker for one folder. The first hit, or the last worker to finish, cancels the others
        /// and publishes its result to searchResult. It always signals its wait handle so WaitAll
        /// can return.
        /// </summary>
        static void search(object data)
        {
            bool found = false;
            List<string> files = null;
            int current_handle = current_handle_index++;
            try
            {
                if (data == null)
                {
                    return;
                }

                // Work items are object arrays holding the slot index, the folder and the file
                // name, in the order SearchPathM queues them.
                object[] unpacked_data = data as object[];
                if (unpacked_data == null || unpacked_data.Length < 1)
                {
                    return;
                }

                int index_from_threadpool;
                int.TryParse(unpacked_data[0].ToString(), out index_from_threadpool);
                if (index_from_threadpool >= 0 && index_from_threadpool < WaitHandles.Length)
                {
                    current_handle = index_from_threadpool;
                }

                string dir = unpacked_data[1].ToString();
                if (string.IsNullOrEmpty(dir))
                {
                    return;
                }

                string name_with_ext = unpacked_data[2].ToString();
                if (string.IsNullOrEmpty(name_with_ext))
                {
                    return;
                }

                // do a search
                files = SearchFiles(dir, name_with_ext, true);


                if (files != null && files.Count > 0)
                {
                    found = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "FileSearcher\nThreadPoolCallback");
            }
            finally
            {
                // Decrement then read: the worker that takes the count to zero cancels the rest.
                // Only a hit is published, so an empty result never overwrites a hit.
                Interlocked.Decrement(ref threadBarrierCount);
                if (found || (Interlocked.Read(ref threadBarrierCount) <= 0))
                {
                    // Raising the count again after a hit keeps it above zero, so the remaining
                    // misses can't meet the zero test. With five workers and one hit, the four
                    // misses leave the count at 1 in any order. With no hit, the fifth miss takes
                    // it to 0 and calls Stop.
                    Interlocked.Increment(ref threadBarrierCount);
                    Stop();
                    if (found) searchResult = files;
                }

                WaitHandles[current_handle].Set();
            }
        }

        static ManualResetEvent[] WaitHandles;

        /// <summary>
        /// Number of workers still running. It is a long because Interlocked.Read only accepts a
        /// long.
        /// </summary>
        static long threadBarrierCount;

        /// <summary>
        /// Holds the hit list published by a worker. SearchPathM clears it before queuing the
        /// workers and reads it after WaitAll.
        /// </summary>
        static List<string> searchResult;

        /// <summary>
        /// Search files in dirs and sub-dirs with multiple threads
        /// </summary>
        /// <param name="complexFileName">file.ext</param>
        /// <returns>full path with complexFileName inside</returns>
        static string SearchPathM(string complexFileName)
        {
            // check if user cancel
            if (CancelRequested)
            {
                return null;
            }

            if (string.IsNullOrEmpty(complexFileName))
            {
                return null;
            }

            // for example : "D:/path/file.ext"
            string name = FileUtils.ExtractPath(complexFileName);

            // path already specified ?
            if (FileUtils.IsAbsolutePath(name))
            {
                return name;
            }

            // firstly search into already found files
            foreach (FileAndPath fnp in FoundFiles)
            {
                if (fnp.Name == name)
                {
                    return fnp.Path;
                }
            }

            // Let's start our asynchronous operations
            WaitHandles = new ManualResetEvent[defaultDirs.Length];
            // The count starts at the number of folders so that the last worker to finish can
            // detect that it is last.
            threadBarrierCount = defaultDirs.Length;
            searchResult = null;
            current_handle_index = -1; // this is not a counter, as result of simultaneous access to this variable it could return incorrect values each time
            // One start time serves all workers, so the whole parallel search shares a single
            // 30-second budget. The sequential path resets it for each folder, which allows up to
            // 5 × 30 = 150 seconds.
            start = DateTime.Now;
            for (int i = 0; i < defaultDirs.Length; i++)
            {
                WaitHandles[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(search, new object[] { i, defaultDirs[i], name });
            }

            // wait all our threads...
            WaitHandle.WaitAll(WaitHandles);
            foreach (ManualResetEvent handle in WaitHandles)
            {
                handle.Close();
            }

            // Reset comes after WaitAll, so every worker has already seen Stop. It also comes
            // before returning, so the next search doesn't start cancelled.
            Reset();

            // searchResult stays null when no worker found the file.
            if (searchResult == null || searchResult.Count < 1)
            {
                return null;
            }

            // Only the first path in the hit list is used, and it is cached under the bare name.
            // The cache reaches ff.bin only when SaveFoundFiles is called.
            string result = searchResult[0];

            foundFiles.Add(new FileAndPath(name, result));

            return result;
        }

        /// <summary>
        /// Search files in dirs and sub-dirs
        /// </summary>
        /// <param name="complexFileName">file.ext</param>
        /// <returns>full path with complexFileName inside</returns>
        public static string SearchPath(string complexFileName, bool useMultithreading)
        {
            if (useMultithreading)
            {
                return SearchPathM(complexFileName);
            }
            else
            {
                return SearchPath(complexFileName);
            }
        }

        /// <summary>
        /// Search files in dirs and sub-dirs
        /// </summary>
        /// <param name="complexFileName">file.ext</param>
        /// <returns>full path with complexFileName inside</returns>
        static string SearchPath(string complexFileName)
        {
            // check if user cancel
            if (CancelRequested)
            {
                return null;
            }

            if (string.IsNullOrEmpty(complexFileName))
            {
                return null;
            }

            // for example : "D:/path/file.ext"
            string name = FileUtils.ExtractPath(complexFileName);

            // path already specified ?
            if (FileUtils.IsAbsolutePath(name))
            {
                return name;
            }

            // firstly search into already found files
            foreach (FileAndPath fnp in FoundFiles)
            {
                if (fnp.Name == name)
                {
                    return fnp.Path;
                }
            }

            // simple search
            foreach (string dir in defaultDirs)
            {
                // check if user cancel
                if (CancelRequested)
                {
                    return null;
                }

                // update start for limit
                start = DateTime.Now;

                // do search
                List<string> files = SearchFiles(dir, name, true);
                if (files != null && files.Count >= 1)
                {
                    string result = files[0];

                    foundFiles.Add(new FileAndPath(name, result));

                    return result;
                }
            }

            // not found
            return null;
        }

        /// <summary>
        /// Searches depth-first: it tries all patterns in the top level of root, then each
        /// subfolder in turn. It returns null on cancel, timeout, an empty root or no patterns, and
        /// an empty list when nothing matched. With getFirstOnly, "first" means the first non-empty
        /// GetFiles batch, which can hold several paths, and callers take element 0.
        /// </summary>
        public static List<string> SearchFiles(string root, string[] patterns, bool getFirstOnly)
        {
            // check if user cancel
            if (CancelRequested)
            {
                return null;
            }

            // check
            if ((DateTime.Now - start).TotalMilliseconds > limit_ms)
            {
                return null;
            }

            // check
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            // check
            if (patterns == null || patterns.Length < 1)
            {
                return null;
            }

            // create new list each time we enter method
            List<string> ret = new List<string>();

            // try using GetFiles
            try
            {
                // Each pattern has its own try, so a GetFiles failure skips only that pattern.
                foreach (string pattern in patterns)
                {
                    // check if user cancel
                    if (CancelRequested)
                    {
                        return null;
                    }

                    try
                    {
                        // search files with pattern
                        string[] filesInDir = Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly);

                        // check
                        if (filesInDir == null || filesInDir.Length < 1)
                        {
                            continue;
                        }

                        // add what found
                        ret.AddRange(filesInDir);

                        // if need get first file only, then exit
                        if (getFirstOnly)
                        {
                            return ret;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // try using GetDirectories (recursive call)
            try
            {
                // An unreadable folder makes GetDirectories throw. The exception is swallowed, and
                // the method returns what the top-level scan found.
                string[] subDirs = Directory.GetDirectories(root);
                if (subDirs == null || subDirs.Length < 1)
                {
                    return ret;
                }

                foreach (string subDir in subDirs)
                {
                    // check if user cancel
                    if (CancelRequested)
                    {
                        // Cancelling here discards the files this level had already gathered,
                        // because null is returned instead of ret.
                        return null;
                    }

                    // Default folders met while recursing are skipped, because each is searched
                    // from its own entry. The comparison ignores case but needs the same path
                    // text.
                    bool isDefaultDir = false;
                    foreach (string defDir in defaultDirs)
                    {
                        if (defDir.ToLower() == subDir.ToLower())
                        {
                            isDefaultDir = true;
                            break;
                        }
                    }
                    if (!isDefaultDir)
                    {
                        List<string> subRes = SearchFiles(subDir, patterns, getFirstOnly);
                        // A null from a timed-out or cancelled subfolder is skipped, and the
                        // remaining subfolders are still tried.
                        if (subRes != null && subRes.Count >= 1)
                        {
                            ret.AddRange(subRes);
                            if (getFirstOnly)
                            {
                                return ret;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // return all
            return ret;
        }

        /// <summary>
        /// Wraps one pattern in an array and, by default, collects every match. The time limit is
        /// measured from start as last set by a SearchPath call.
        /// </summary>
        public static List<string> SearchFiles(string root, string pattern, bool getFirstOnly = false)
        {
            return SearchFiles(root, new string[] { pattern }, getFirstOnly);
        }

        public static void Stop()
        {
            // Only raises the flag. Running searches notice it at their next check and unwind with
            // null.
            CancelRequested = true;
        }

        public static void Reset()
        {
            // Must be called after a Stop before any new search can run, because until then every
            // entry point returns null.
            CancelRequested = false;
        }
    }
}
