/*
 * Stops the Windows service, looks up a user name from key.txt through the API, then repeatedly
 * moves Welnevia* files from the Update subfolder over the live copies in the base directory,
 * keeping .bak backups, until Update is empty. On success the update is reported to the API and
 * the backups are deleted; after more than ten failed passes the backups are put back instead. The
 * _userName set by getUserName is what setClientUpdated later sends, so the lookup must come
 * first. Every outcome, including an empty lookup or a thrown exception, ends in startService.
 */
using Newtonsoft.Json;
using BravaDex.Common;
using BravaDex.Common.BO.Objects;
using BravaDex.Updater.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace BravaDex.Updater
{
    /// <summary>
    /// Console updater that stops the service, swaps the Welnevia* files from the update folder
    /// into place with .bak backups, reports the update and always restarts the service in the
    /// finally block.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Filled by getUserName(); stays null when key.txt is missing or every lookup fails, and
        /// then no files are touched.
        /// </summary>
        private static string _userName;

        static void Main(string[] args)
        {
            try
            {
                stopService();

                if (getUserName())
                {
                    // The base directory holds the live files being replaced; the Update folder
                    // below it holds the new ones.
                    var updateFilesDir = AppDomain.CurrentDomain.BaseDirectory;
                    var updateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.UPDATE_SUBDIR);

                    // Counts the failed passes allowed: the eleventh exception takes retry from 0
                    // to -1 and triggers restore().
                    var retry = 10;
                    // Stale .bak files are removed first because an existing backup stops the
                    // current file from being moved aside, and File.Move then fails on the
                    // occupied target.
                    clearBackupFiles();

                    while (true)
                    {
                        try
                        {
                            
                            // The mask also matches .bak and .tmp files; they are passed over
                            // below only because Update has no file of the same name.
                            var currentWelneviaFiles = Directory.GetFiles(updateFilesDir, Constants.WELNEVIA_EXE_FILES_MASK);
                            if (currentWelneviaFiles != null && currentWelneviaFiles.Length > 0)
                            {
                                foreach (string currentFile in currentWelneviaFiles)
                                {
                                    string newFile = Path.Combine(updateDir, Path.GetFileName(currentFile));
                                    string backupFile = currentFile + Constants.BACKUP_NAME_POSTFIX;
                                    if (File.Exists(newFile))
                                    {
                                        // A backup left by an earlier pass is kept, so it stays
                                        // the copy from before this update.
                                        if (!File.Exists(backupFile))
                                        {
                                            File.Move(currentFile, backupFile);
                                        }
                                        File.Move(newFile, currentFile);
                                    }
                                }
                            }

                            // Update is rescanned on every pass; the loop ends only once no
                            // Welnevia* file is left there.
                            var filesFound = Directory.GetFiles(updateDir, Constants.WELNEVIA_EXE_FILES_MASK);

                            if (filesFound == null || filesFound.Length == 0)
                            {
                                //Done
                                clearBackupFiles();


                                // This retries every second, ten times at most, so an unreachable
                                // API does not keep the service stopped.
                                var reportRetry = 10;
                                while (reportRetry-- > 0)
                                {
                                    if (setClientUpdated())
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        Thread.Sleep(1000);
                                    }
                                }
                                break;
                            }

                            // Moves new files that have no live counterpart, and files whose live
                            // original was moved to backup on a failed pass; a target that still
                            // exists is left for the next pass's swap loop.
                            foreach (var file in filesFound)
                            {
                                var destPath = Path.Combine(updateFilesDir, Path.GetFileName(file));
                                if (!File.Exists(destPath))
                                {
                                    File.Move(file, destPath);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception in a pass counts against retry; until it runs out, the
                            // loop sleeps and tries the whole pass again.
                            if (--retry < 0)
                            {
                                // Puts the backups back over whatever was swapped in; files moved
                                // from Update that had no backup stay where they are.
                                restore();
                                break;
                            }
                        }

                        // Pauses 100 ms between passes, including after a caught exception.
                        Thread.Sleep(100);
                    }

                
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs after success, after restore, when no user name was found and after any
                // exception that escaped the try.
                startService();
            }
        }

        private static bool setClientUpdated()
        {
            // Returns false when the request fails or the reply lacks success, so the caller's
            // loop tries again.
            var res = processRequest<Result<object>>("SetClientUpdated",new object[] { _userName });
            return res != null && res.success;
        }

        private static bool getUserName()
        {
            try
            {
                // Without key.txt no lookup is made and the method returns false.
                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.txt")))
                {
                    var hash = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.txt"));
                    // Allows up to 100 lookups with no delay: the loop stops on a non-empty name,
                    // or when --retry reaches 0 after the hundredth try.
                    var retry = 100;
                    do
                    {
                        try
                        {
                            _userName = getUserName(hash);
                        }
                        catch (Exception)
                        {
                        }
                    } while (string.IsNullOrEmpty(_userName) && --retry>0 );
                }
                // A null result from the API counts as empty here.
                return !string.IsNullOrEmpty(_userName);
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static string getUserName(string hash)
        {
            var res = processRequest<Result<string>>("GetUserName", new object[] { hash });
            // A failed request gives an empty string and a reply without a result gives null; both
            // count as no name for the caller.
            return res == null ? string.Empty : res.result;
        }

        private static T processRequest<T>(string command, object[] parameters) where T : class
        {
            try
            {
                // The command and its parameters, joined by slashes, are resolved against the
                // configured base address: with parameter h, GetUserName becomes GetUserName/h,
                // and with no parameters a trailing slash remains. Uri resolution replaces the
                // base's last segment unless the base ends in a slash. Each parameter is inserted
                // as its ToString text.
                var url = new Uri(new Uri(Settings.Default.ApiServerAddress), command +"/"+ (parameters.Length != 0 ? String.Join("/", parameters) : string.Empty));
                var request = WebRequest.Create(url);

                using (var response = request.GetResponse())
                {
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        var textRes = sr.ReadToEnd();
                        // The whole body is read and parsed as JSON into T.
                        return JsonConvert.DeserializeObject<T>(textRes);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Any failure, whether network or parsing, yields null for the reference type T.
            return default(T);
        }

        private static void clearBackupFiles()
        {
            try
            {
                var updateFilesDir = AppDomain.CurrentDomain.BaseDirectory;
                // Lists the live directory, including backups left by earlier runs.
                var currentWelneviaFiles = Directory.GetFiles(updateFilesDir, Constants.WELNEVIA_EXE_FILES_MASK);
                // The Length > 1 guard keeps a lone .bak file from being deleted.
                if (currentWelneviaFiles != null && currentWelneviaFiles.Length > 1)
                {
                    foreach (string currentFile in currentWelneviaFiles)
                    {
                        // Only names ending in .bak are deleted; a deletion that fails is skipped
                        // so the rest are still tried.
                        if (currentFile.EndsWith(Constants.BACKUP_NAME_POSTFIX))
                        {
                            try
                            {
                                File.Delete(currentFile);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }


        }

        /// <summary>
        /// Reverses the swaps: each .bak in the base directory replaces the file it was made from.
        /// Unlike clearBackupFiles, exceptions from the directory listing are not caught here and
        /// go on to Main's outer handler.
        /// </summary>
        private static void restore()
        {
            var updateFilesDir = AppDomain.CurrentDomain.BaseDirectory;
            var currentWelneviaFiles = Directory.GetFiles(updateFilesDir, Constants.WELNEVIA_EXE_FILES_MASK);
            if (currentWelneviaFiles != null && currentWelneviaFiles.Length > 0)
            {
                foreach (string currentFile in currentWelneviaFiles)
                {
                    if (currentFile.EndsWith(Constants.BACKUP_NAME_POSTFIX))
                    {
                        // Strips the four-character postfix, so WelneviaX.exe.bak becomes
                        // WelneviaX.exe.
                        var orgFileName = currentFile.Substring(0, currentFile.Length - Constants.BACKUP_NAME_POSTFIX.Length);

                        try
                        {
                            // The swapped-in file is deleted first because File.Move does not
                            // overwrite an existing target.
                            if (File.Exists(orgFileName))
                            {
                                File.Delete(orgFileName);
                            }
                            File.Move(currentFile, orgFileName);
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until the service reports Stopped; the loop exits only when a service named
        /// SERVICE_NAME exists and is stopped.
        /// </summary>
        private static void stopService()
        {
            ServiceController serviceController;
            do
            {
                serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SERVICE_NAME);
                // Stop() is requested only when the service is neither stopped nor already
                // stopping.
                if (serviceController != null && serviceController.Status != ServiceControllerStatus.Stopped && serviceController.Status != ServiceControllerStatus.StopPending)
                {
                    serviceController.Stop();
                }
                Thread.Sleep(100);
                // A ServiceController caches its Status until refreshed, so a fresh lookup is
                // needed to see the change.
                serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SERVICE_NAME);
            }
            while (serviceController == null || serviceController.Status != ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Mirrors stopService: blocks until the service reports Running, and calls Start() only
        /// when it is neither running nor starting.
        /// </summary>
        private static void startService()
        {
            ServiceController serviceController;
            do
            {
                serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SERVICE_NAME);
                if (serviceController != null && serviceController.Status != ServiceControllerStatus.Running && serviceController.Status != ServiceControllerStatus.StartPending)
                {
                    serviceController.Start();
                }
                Thread.Sleep(100);
                // Fresh lookup for the same reason as in stopService.
                serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SERVICE_NAME);
            }
            while (serviceController == null || serviceController.Status != ServiceControllerStatus.Running);
        }
    }
}
