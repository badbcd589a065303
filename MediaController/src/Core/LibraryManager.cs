using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace MediaController.Core
{
    /// <summary>
    /// Manages copying of native libraries to user-writable directory on first run.
    /// </summary>
    public static class LibraryManager
    {
        private static readonly string UserLibraryPath;
        private static bool _initialized = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Paths are fixed once per process; changing the platform check later has no effect on an
        /// already-used path.
        /// </summary>
        static LibraryManager()
        {
            // Determine user library path based on platform
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                UserLibraryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CuePoints", "libs");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                UserLibraryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CuePoints", "libs");
            }
            else // Linux
            {
                UserLibraryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share", "cuepoints", "libs");
            }
        }

        /// <summary>
        /// Cleans the user library directory to remove stale libraries.
        /// Call this before reinstalling in development.
        /// </summary>
        public static void CleanupUserLibraries()
        {
            System.Console.WriteLine($"[LibraryManager] Cleaning up user library path: {UserLibraryPath}");
            
            if (Directory.Exists(UserLibraryPath))
            {
                try
                {
                    var files = Directory.GetFiles(UserLibraryPath, "*.*", SearchOption.AllDirectories);
                    System.Console.WriteLine($"[LibraryManager] Deleting {files.Length} files...");
                    // Files are counted only for the log message; the whole tree is deleted
                    // regardless. Initialize's done flag is not reset, so a later Initialize in
                    // the same process does not recopy.
                    Directory.Delete(UserLibraryPath, recursive: true);
                    System.Console.WriteLine($"[LibraryManager] User library directory cleaned");
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[LibraryManager] Warning: Failed to clean user library directory: {ex.Message}");
                }
            }
            else
            {
                System.Console.WriteLine($"[LibraryManager] User library directory does not exist (nothing to clean)");
            }
        }

        /// <summary>
        /// Initializes the library manager by setting up the user library path
        /// and copying native libraries on first run.
        /// </summary>
        public static void Initialize()
        {
            // The lock plus flag make Initialize run its copy at most once per process, even with
            // concurrent callers.
            lock (_lock)
            {
                if (_initialized)
                    return;

                System.Console.WriteLine($"[LibraryManager] User library path: {UserLibraryPath}");

                // Ensure user library directory exists
                Directory.CreateDirectory(UserLibraryPath);

                // Copy FFmpeg libraries
                CopyFFmpegLibraries();

                // Copy libltc library
                CopyLtcLibraries();

                // Set only after both copies return; a thrown exception leaves it false so a later
                // call retries.
                _initialized = true;
                System.Console.WriteLine($"[LibraryManager] Initialization complete");
            }
        }

        /// <summary>
        /// Gets the path to the user library directory.
        /// </summary>
        public static string GetLibraryPath()
        {
            return UserLibraryPath;
        }

        /// <summary>
        /// Copies FFmpeg libraries from app bundle to user directory.
        /// </summary>
        private static void CopyFFmpegLibraries()
        {
            var platform = GetPlatformName();
            var sourcePath = GetBundledLibraryPath("ffmpeg", platform);

            // A missing bundle only logs and returns, so startup continues and loading fails later
            // instead.
            if (!Directory.Exists(sourcePath))
            {
                System.Console.WriteLine($"[LibraryManager] Bundled FFmpeg path not found: {sourcePath}");
                return;
            }

            // FFmpeg libraries to copy (platform-specific)
            var libraries = GetFFmpegLibraryNames();
            
            CopyLibraries(sourcePath, UserLibraryPath, libraries, "FFmpeg");
        }

        /// <summary>
        /// Copies libltc libraries from app bundle to user directory.
        /// </summary>
        private static void CopyLtcLibraries()
        {
            var platform = GetPlatformName();
            var sourcePath = GetBundledLibraryPath("ltc", platform);

            if (!Directory.Exists(sourcePath))
            {
                System.Console.WriteLine($"[LibraryManager] Bundled libltc path not found: {sourcePath}");
                return;
            }

            var libraries = GetLtcLibraryNames();
            
            CopyLibraries(sourcePath, UserLibraryPath, libraries, "libltc");
        }

        /// <summary>
        /// Copies library files from source to destination, preserving symlinks.
        /// </summary>
        private static void CopyLibraries(string sourcePath, string destPath, string[] libraryFiles, string libraryName)
        {
            foreach (var file in libraryFiles)
            {
                // Find actual files (could be exact name or pattern)
                var actualSourceFiles = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Concat(
                                Directory.GetFiles(sourcePath, file),
                                Directory.GetFiles(sourcePath, Path.GetFileNameWithoutExtension(file) + ".*")
                            ),
                            f => IsLibraryFile(f)
                        )
                    )
                );

                foreach (var sourceFile in actualSourceFiles)
                {
                    var fileName = Path.GetFileName(sourceFile);
                    var destFile = Path.Combine(destPath, fileName);

                    // Don't overwrite existing files (could be newer user version)
                    if (!File.Exists(destFile))
                    {
                        try
                        {
                            File.Copy(sourceFile, destFile, overwrite: false);
                            System.Console.WriteLine($"[LibraryManager] Copied {libraryName}: {fileName}");
                            
                            // Set executable permission (Unix-like systems)
                            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                SetExecutablePermissions(destFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine($"[LibraryManager] Warning: Failed to copy {fileName}: {ex.Message}");
                        }
                    }
                    else
                    {
                        System.Console.WriteLine($"[LibraryManager] User version exists: {fileName} (not overwriting)");
                    }
                }
            }

            // After copying all libraries, create version-less symlinks for development builds
            // This allows FFmpeg.AutoGen to find libraries when using real symlinks from development
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                CreateVersionSymlinks(destPath);
            }
            // On Windows, create a copy of ltc-11.dll as ltc.dll since libltc expects the versioned name
            else if (libraryName == "libltc")
            {
                CreateWindowsLtcCopy(destPath);
            }
        }

        /// <summary>
        /// Creates a copy of ltc-11.dll as ltc.dll on Windows.
        /// The libltc library expects to find ltc-11.dll but we copy as ltc.dll for compatibility.
        /// </summary>
        private static void CreateWindowsLtcCopy(string destPath)
        {
            var sourceFile = Path.Combine(destPath, "ltc-11.dll");
            var destFile = Path.Combine(destPath, "ltc.dll");

            // Skipped when ltc.dll already exists, so a stale ltc.dll survives an updated
            // ltc-11.dll.
            if (File.Exists(sourceFile) && !File.Exists(destFile))
            {
                try
                {
                    File.Copy(sourceFile, destFile, overwrite: false);
                    System.Console.WriteLine($"[LibraryManager] Created ltc.dll copy from ltc-11.dll");
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[LibraryManager] Warning: Failed to create ltc.dll: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Creates versionless symlinks in the destination directory pointing to the bundled versioned libraries.
        /// This handles development builds where versionless symlinks in the source can't be copied as files.
        /// FFmpeg.AutoGen can find libavcodec.dylib but not libavcodec.61.19.100.dylib, so we create the versionless symlink.
        /// </summary>
        private static void CreateVersionSymlinks(string destPath)
        {
            // Scan destination directory for versioned libraries and create versionless symlinks
            var files = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(
                    Directory.GetFiles(destPath, "*.dylib"),
                    f => !File.GetAttributes(f).HasFlag(FileAttributes.ReparsePoint) // Must be a real file (not symlink)
                )
            );

            var createdSymlinks = new System.Collections.Generic.Dictionary<string, (int majorVersion, string targetFile)>();

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                
                // Match pattern like libavcodec.61.19.100.dylib
                var match = System.Text.RegularExpressions.Regex.Match(
                    fileName,
                    @"^(lib\w+)\.(\d+)\.\d+\.\d+\.dylib$"
                );
                
                if (match.Success)
                {
                    var baseName = match.Groups[1].Value;
                    var majorVersion = int.Parse(match.Groups[2].Value);
                    var versionlessSymlink = $"{baseName}.{majorVersion}.dylib";
                    var versionlessPath = Path.Combine(destPath, versionlessSymlink);

                    // Track the highest major version for each base name
                    if (!createdSymlinks.ContainsKey(baseName) || 
                        createdSymlinks[baseName].majorVersion < majorVersion)
                    {
                        createdSymlinks[baseName] = (majorVersion, fileName);
                    }

                    // Create versionless symlink if it doesn't exist
                    if (!File.Exists(versionlessPath))
                    {
                        try
                        {
                            // Targets are bare file names run with ln from the folder, making
                            // relative links that stay valid if the folder moves.
                            CreateSymlink(versionlessPath, fileName);
                            System.Console.WriteLine($"[LibraryManager] Created symlink: {versionlessSymlink} -> {fileName}");
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine($"[LibraryManager] Warning: Failed to create symlink {versionlessSymlink}: {ex.Message}");
                        }
                    }
                }
            }

            // Create versionless symlinks (libavcodec.dylib) pointing to the highest version
            // This is what FFmpeg.AutoGen looks for
            foreach (var kvp in createdSymlinks)
            {
                var baseName = kvp.Key;
                var (majorVersion, targetFile) = kvp.Value;
                var versionlessSymlink = $"{baseName}.dylib";
                var versionlessPath = Path.Combine(destPath, versionlessSymlink);

                try
                {
                    // File.Exists follows the link, so a dangling link reports false and is left
                    // for ln -sf to replace.
                    if (File.Exists(versionlessPath))
                    {
                        // Check if it's already the correct symlink
                        try
                        {
                            var info = new FileInfo(versionlessPath);
                            // LinkTarget is the relative name ln wrote, so it compares equal to
                            // the bare file name on reruns.
                            if (info.LinkTarget == targetFile)
                            {
                                System.Console.WriteLine($"[LibraryManager] Symlink {versionlessSymlink} already points to {targetFile}");
                                continue;
                            }
                        }
                        catch
                        {
                            // If we can't read the symlink target, just recreate it
                        }
                        
                        // Remove old symlink or file
                        File.Delete(versionlessPath);
                        System.Console.WriteLine($"[LibraryManager] Removed old symlink: {versionlessSymlink}");
                    }

                    CreateSymlink(versionlessPath, targetFile);
                    System.Console.WriteLine($"[LibraryManager] Created symlink: {versionlessSymlink} -> {targetFile}");
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[LibraryManager] Warning: Failed to create versionless symlink {versionlessSymlink}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Creates a symlink using ln command (Unix-like systems).
        /// </summary>
        private static void CreateSymlink(string linkPath, string targetFileName)
        {
            var directory = Path.GetDirectoryName(linkPath) ?? "";
            
            var startInfo = new ProcessStartInfo
            {
                FileName = "ln",
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-sf");
            startInfo.ArgumentList.Add(targetFileName);
            startInfo.ArgumentList.Add(linkPath);

            using var process = Process.Start(startInfo);
            // A failed ln throws with its error output, so the caller logs a warning, not success.
            var error = process?.StandardError.ReadToEnd();
            process?.WaitForExit();
            if (process?.ExitCode != 0)
                throw new IOException($"ln failed: {error}");
        }
        /// <summary>
        /// Checks if a file is a library file based on extension.
        /// </summary>
        private static bool IsLibraryFile(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Linux libraries carry their version after .so (libavcodec.so.61, the name
            // FFmpeg.AutoGen loads), so their extension is the last number; those are accepted
            // through the ".so." in the name.
            return ext == ".dylib" || ext == ".dll" || ext == ".so" || string.IsNullOrEmpty(ext) ||
                   Path.GetFileName(path).Contains(".so.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets executable permissions on Unix-like systems.
        /// </summary>
        private static void SetExecutablePermissions(string filePath)
        {
            try
            {
                // Use chmod command
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "chmod",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // 755 so the loader can map the copy regardless of the umask it was created with.
                startInfo.ArgumentList.Add("755");
                startInfo.ArgumentList.Add(filePath);

                using var process = System.Diagnostics.Process.Start(startInfo);
                process?.WaitForExit();
            }
            catch
            {
                // Ignore permission errors - library may still work
            }
        }

        /// <summary>
        /// Gets path to bundled library directory.
        /// </summary>
        private static string GetBundledLibraryPath(string libraryType, string platform)
        {
            // For standalone mode, check next to executable first
            var baseDir = AppContext.BaseDirectory;
            Console.WriteLine($"[LibraryManager] AppContext.BaseDirectory: {baseDir}");
            var standalonePath = Path.Combine(baseDir, "libs");
            Console.WriteLine($"[LibraryManager] Checking standalone path: {standalonePath}");
            Console.WriteLine($"[LibraryManager] Directory exists: {Directory.Exists(standalonePath)}");
            
            // A flat libs folder next to the executable wins for every library type as soon as it
            // holds any .dylib or .dll; .so files alone do not count, so Linux always falls
            // through.
            if (Directory.Exists(standalonePath))
            {
                // Check for both .dylib (macOS) and .dll (Windows) files
                var dylibFiles = Directory.GetFiles(standalonePath, "*.dylib");
                var dllFiles = Directory.GetFiles(standalonePath, "*.dll");
                Console.WriteLine($"[LibraryManager] Found {dylibFiles.Length} .dylib files and {dllFiles.Length} .dll files");
                
                if (dylibFiles.Any())
                {
                    Console.WriteLine($"[LibraryManager] Using standalone path (dylib): {standalonePath}");
                    return standalonePath;
                }
                
                if (dllFiles.Any())
                {
                    Console.WriteLine($"[LibraryManager] Using standalone path (dll): {standalonePath}");
                    return standalonePath;
                }
            }

            // Fallback to development path (can use directory separator)
            var devPath = Path.Combine(baseDir, "libs", libraryType, platform);
            Console.WriteLine($"[LibraryManager] Using development path: {devPath}");
            return devPath;
        }

        /// <summary>
        /// Gets FFmpeg library names for current platform.
        /// </summary>
        private static string[] GetFFmpegLibraryNames()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new[]
                {
                    "avcodec-*.dll",
                    "avformat-*.dll",
                    "avutil-*.dll",
                    "avfilter-*.dll",
                    "swscale-*.dll",
                    "swresample-*.dll"
                };
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new[]
                {
                    "libavcodec*.dylib",
                    "libavformat*.dylib",
                    "libavutil*.dylib",
                    "libavfilter*.dylib",
                    "libswscale*.dylib",
                    "libswresample*.dylib"
                };
            }
            else // Linux
            {
                return new[]
                {
                    "libavcodec.so*",
                    "libavformat.so*",
                    "libavutil.so*",
                    "libavfilter.so*",
                    "libswscale.so*",
                    "libswresample.so*"
                };
            }
        }

        /// <summary>
        /// Gets libltc library names for current platform.
        /// </summary>
        private static string[] GetLtcLibraryNames()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new[] { "ltc*.dll" };
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new[] { "libltc*.dylib" };
            }
            else // Linux
            {
                return new[] { "libltc.so*" };
            }
        }

        /// <summary>
        /// Gets platform name for library paths.
        /// </summary>
        private static string GetPlatformName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return "macos";
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "windows";
            else
                return "linux";
        }
    }
}
