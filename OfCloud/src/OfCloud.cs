/*
 * Runs simulation cases that are stored as zipped blobs in an Azure blob container, and records
 * each case's progress in that blob's metadata. Storage opens a private container, creating it if
 * needed, and hands out StorageItem wrappers for named blobs. StorageItem reads and writes
 * metadata and moves directory trees into and out of blobs as zip archives. Job unpacks a tool
 * bundle once from the "openflow.zip" blob. Its run method then downloads a case, runs the solver
 * (optionally decomposed over MPI), uploads the trimmed results over the same blob and deletes the
 * local copy.
 */
namespace OfCloud
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.StorageClient;

    using Ionic.Zip;

    public class Storage
    {
        /// <summary>
        /// Used as the blob client timeout in hours, so a single request such as a large upload or
        /// download may take up to ten hours.
        /// </summary>
        static int s_timeOutHours = 10;
        CloudBlobContainer m_container;

        static CloudBlobContainer createContainer(CloudStorageAccount storageAccount, string containerNamespace)
        {
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
            blobClient.ParallelOperationThreadCount = 1;
            blobClient.Timeout = new TimeSpan(s_timeOutHours, 0, 0);

            // Retrieve a reference to a container.
            CloudBlobContainer container = blobClient.GetContainerReference(containerNamespace.ToLower());

            // Create the container if it doesn't already exist.
            container.CreateIfNotExist();
            // Public access is switched off on every construction, including for an existing
            // container, so its blobs can be reached only with the account credentials.
            BlobContainerPermissions permissions = container.GetPermissions();
            permissions.PublicAccess = BlobContainerPublicAccessType.Off;
            container.SetPermissions(permissions);

            return container;
        }

        void commonInit(CloudStorageAccount storageAccount, string containerNamespace)
        {
            m_container = createContainer(storageAccount, containerNamespace);
        }

        /// <summary>
        /// Builds the account from a name and key and uses HTTPS endpoints.
        /// </summary>
        public Storage(string storageName, string storageKey, string containerNamespace = "ofcases")
        {
            var credentials = new StorageCredentialsAccountAndKey(
                storageName,
                storageKey);

            bool enableHttps = true;
            var storageAccount = new CloudStorageAccount(
                credentials,
                enableHttps);

            commonInit(storageAccount, containerNamespace);
        }

        public Storage(CloudStorageAccount storageAccount, string containerNamespace = "ofcases")
        {
            commonInit(storageAccount, containerNamespace);
        }

        public string getNamespace()
        {
            return m_container.Name;
        }

        /// <summary>
        /// Creates only a reference and sends no request, so a missing blob shows up only when the
        /// returned item is first used.
        /// </summary>
        public StorageItem getItem(string id)
        {
            CloudBlob blob = m_container.GetBlobReference(id);

            return new StorageItem(blob);
        }

        /// <summary>
        /// Six tokens: three flag names, each followed by its value, matching argUsage.
        /// </summary>
        public static int argCount()
        {
            return 6;
        }

        public static string argUsage()
        {
            return "-StorageName [Blob storage account name] -StorageKey [Blob storage account key] -BlobId [Blob storage item id]";
        }

        /// <summary>
        /// The cases are lowercase, so callers must lowercase the flag before calling. Any other
        /// name returns false and leaves every ref untouched, which lets a caller try other
        /// parsers.
        /// </summary>
        public static bool parseArg(string name, string value, ref string storageName, ref string storageKey, ref string blobId)
        {
            bool got = true;
            switch (name)
            {
                case "-storagename":
                    storageName = value;
                    break;

                case "-storagekey":
                    storageKey = value;
                    break;

                case "-blobid":
                    blobId = value;
                    break;

                default:
                    got = false;
                    break;
            }

            return got;
        }
    }

    /// <summary>
    /// The static strings are metadata keys (STATE to DATE, and ERROR) and values for the STATE key
    /// (QUEUED to FAILED). Most methods fetch attributes first, so an update merges into the blob's
    /// current metadata instead of replacing it.
    /// </summary>
    public class StorageItem
    {
        public static string STATE = "state";
        public static string USERID = "user";
        public static string EXEC = "exec";
        public static string PROCESSES = "processes";
        public static string DATE = "date";
        public static string QUEUED = "queued";
        public static string RUNNING = "running";
        public static string COMPLETE = "complete";
        public static string PREPARING = "preparing";
        public static string FAILED = "failed";
        public static string ERROR = "error";

        CloudBlob m_blob;

        public StorageItem(CloudBlob blob)
        {
            m_blob = blob;
        }

        /// <summary>
        /// Re-reads metadata from the service, adds the queued state, the solver, the process count
        /// and a local timestamp, then writes all of them back together.
        /// </summary>
        public void setMeta(string exec, string processes)
        {
            m_blob.FetchAttributes();

            m_blob.Metadata.Add(StorageItem.STATE, StorageItem.QUEUED);
            m_blob.Metadata.Add(StorageItem.EXEC, exec);
            m_blob.Metadata.Add(StorageItem.PROCESSES, processes);
            m_blob.Metadata.Add(StorageItem.DATE, DateTime.Now.ToString());
            m_blob.SetMetadata();
        }

        /// <summary>
        /// The old blob is deleted before the new content is uploaded, and the user id is written
        /// at once. Because setMeta fetches attributes again, that user id survives when the
        /// remaining keys are added.
        /// </summary>
        public void setCase(string userId, string exec, string processes, string contentType, Stream inputStream)
        {
            m_blob.DeleteIfExists();
            m_blob.Properties.ContentType = contentType;
            m_blob.UploadFromStream(inputStream);
            m_blob.Metadata.Add(StorageItem.USERID, userId);
            m_blob.SetMetadata();

            setMeta(exec, processes);
        }

        /// <summary>
        /// Overwrites only the state and the timestamp and keeps every other key.
        /// </summary>
        public void setState(string state)
        {
            m_blob.FetchAttributes();
            m_blob.Metadata.Set(StorageItem.STATE, state);
            m_blob.Metadata.Set(StorageItem.DATE, DateTime.Now.ToString());
            m_blob.SetMetadata();
        }

        /// <summary>
        /// Stores the exception message and the failed state so a reader of the blob can see why
        /// the run stopped.
        /// </summary>
        public void setError(Exception e)
        {
            m_blob.FetchAttributes();
            m_blob.Metadata.Set(StorageItem.ERROR, e.Message);
            m_blob.Metadata.Set(StorageItem.STATE, FAILED);
            m_blob.Metadata.Set(StorageItem.DATE, DateTime.Now.ToString());
            m_blob.SetMetadata();
        }

        /// <summary>
        /// Fetches on every call, so each lookup is a round trip and sees values written by other
        /// processes.
        /// </summary>
        public string getMeta(string tag)
        {
            m_blob.FetchAttributes();

            return m_blob.Metadata[tag];
        }

        /// <summary>
        /// The reference is cleared, so this item must not be used afterwards.
        /// </summary>
        public void destroy()
        {
            m_blob.Delete();
            m_blob = null;
        }

        public string getUri()
        {
            return m_blob.Uri.ToString();
        }

        /// <summary>
        /// The archive goes to a sibling file named after the directory. For example, dir "R\j\5\c"
        /// downloads to "R\j\5\c.zip", is extracted into "R\j\5\c" overwriting existing files, and
        /// the zip is then removed.
        /// </summary>
        public void downloadTo(string dir)
        {
            string path = dir + ".zip";

            m_blob.DownloadToFile(path);

            using (ZipFile zip = ZipFile.Read(path))
            {
                zip.ExtractAll(dir, ExtractExistingFileAction.OverwriteSilently);
            }

            File.Delete(path);
        }

        public void uploadFrom(string dir)
        {
            Stream ms = new MemoryStream();

            using (ZipFile zip = new ZipFile())
            {
                zip.AddDirectory(dir);
                zip.Save(ms);
            }

            // Saving leaves the stream at its end, so it is rewound before uploading, or nothing
            // would be read.
            ms.Seek(0, SeekOrigin.Begin);

            m_blob.UploadFromStream(ms);
        }
    }

    /// <summary>
    /// Under m_rootPath, "p" holds the unpacked tool bundle shared by all jobs and "j" holds one
    /// directory per running job.
    /// </summary>
    public class Job
    {
        Storage m_cases;
        string m_rootPath;
        string m_mpiExec;

        string getOfDir()
        {
            return Path.Combine(m_rootPath, "p");
        }

        void unpackOfZip()
        {
            string ofDir = getOfDir();
            // Downloads only if "p" is absent, so an existing directory is reused as is across
            // jobs and restarts.
            if (!Directory.Exists(ofDir))
            {
                StorageItem ofItem = m_cases.getItem("openflow.zip");

                ofItem.downloadTo(ofDir);
            }
        }

        string getJobsRoot()
        {
            return Path.Combine(m_rootPath, "j");
        }

        void createDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        void commonInit(Storage storage, string rootPath, string mpiExec)
        {
            m_cases = storage;
            m_rootPath = rootPath;
            m_mpiExec = mpiExec;

            createDirectory(getJobsRoot());

            unpackOfZip();

            // Set on this process so every solver process started later inherits it.
            Environment.SetEnvironmentVariable("FOAM_SIGFPE", "1");
        }

        public Job(Storage storage, string rootPath, string mpiExec = @"mpiexec")
        {
            commonInit(storage, rootPath, mpiExec);
        }

        /// <summary>
        /// The default path is wrapped in quotes because it contains spaces.
        /// </summary>
        public Job(CloudStorageAccount storageAccount, string rootPath, string mpiExec = "\"%PROGRAMFILES%\\Microsoft HPC Pack 2008 R2\\Bin\\mpiexec\"")
        {
            commonInit(new Storage(storageAccount), rootPath, mpiExec);
        }

        void runJob(string exec, string caseDir, string parallelArgs="")
        {
            string ofDir = getOfDir();
            string cmd =  Path.Combine(ofDir, "ofrun.bat");

            // With no parallel arguments, exec "simpleFoam", ofDir "R\p" and caseDir "R\j\5\c"
            // produce: "R\p" win simpleFoam "R\j\5\c". Any parallelArgs are placed in front and
            // end with a space.
            string args = string.Format("{0}\"{1}\" win {2} \"{3}\"",
                                        parallelArgs, ofDir, exec, caseDir);

            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(cmd, args);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.ErrorDialog = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WorkingDirectory = m_rootPath;

                string errPath = Path.Combine(caseDir, "stderr.txt");

                try
                {
                    process.Start();
                    // Stderr is read asynchronously while stdout is read synchronously, so neither
                    // pipe can fill up and block the child while the other is being drained.
                    var errRead = process.StandardError.ReadToEndAsync();
                    string outText = process.StandardOutput.ReadToEnd();
                    string errText = errRead.Result;
                    process.WaitForExit();

                    // Output is appended, so the decompose, solve and reconstruct steps all
                    // collect in the same two files inside the case directory, and those files are
                    // uploaded with the results.
                    File.AppendAllText(errPath, errText);

                    string outPath = Path.Combine(caseDir, "stdout.txt");
                    File.AppendAllText(outPath, outText);
                }
                catch (Exception e)
                {
                    // The message is logged to the case and then rethrown, so run marks the blob
                    // as failed.
                    File.AppendAllText(errPath, e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Cleanup is best effort: a missing or locked directory is ignored rather than aborting
        /// the job.
        /// </summary>
        void deleteDir(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
            }
        }

        void deleteCaseDir(string caseDir, string dir)
        {
            deleteDir(Path.Combine(caseDir, dir));
        }

        void processJob(StorageItem caseBlob, string caseJobId, string jobRoot)
        {
            string caseDir = Path.Combine(jobRoot, "c");       

            // download case
            caseBlob.downloadTo(caseDir);

            // get run parameters
            string exec = caseBlob.getMeta(StorageItem.EXEC);
            if (exec == null)
            {
                exec = "simpleFoam";
            }
            // exec is placed unquoted into the command line, so only letters, digits, underscore,
            // dot and hyphen are accepted.
            if (!Regex.IsMatch(exec, @"^[A-Za-z0-9_.\-]*$"))
            {
                throw new ArgumentException("Invalid solver name.");
            }

            caseBlob.setState(StorageItem.RUNNING);

            // PROCESSES must be present and numeric; otherwise the exception reaches run and the
            // case is recorded as failed. For example, "4" makes the run parallel, while "1" runs
            // a single process.
            long processCount = Int64.Parse(caseBlob.getMeta(StorageItem.PROCESSES));

            bool parallel = (1 < processCount);

            string parallelArgs = "";
            if (parallel)
            {
                // build parallel case
                runJob("decomposePar", caseDir);

                // run case
                parallelArgs = @"-parallel " + m_mpiExec + @" 20000000 ""-env FOAM_SIGFPE 1 -n " +
                            processCount.ToString() + @""" ";
            }

            runJob(exec, caseDir, parallelArgs);

            if (parallel)
            {
                // unbuild parallel case
                runJob("reconstructPar", caseDir);

                // remove distributed result
                for (long i = 0; i < processCount; ++i)
                {
                    deleteCaseDir(caseDir, @"processor" + i);
                }
            }
            // The input directories are deleted so the uploaded archive holds mainly results and
            // logs.
            deleteCaseDir(caseDir, @"0");
            deleteCaseDir(caseDir, @"constant");
            deleteCaseDir(caseDir, @"system");

            // upload results
            caseBlob.uploadFrom(caseDir);
            // COMPLETE is set only after the upload has succeeded.
            caseBlob.setState(StorageItem.COMPLETE);
        }

        public void run(string caseJobId)
        {
            StorageItem caseBlob = m_cases.getItem(caseJobId);

            try
            {
                // This is the first call that reaches the service, so a failure here is taken to
                // mean the blob does not exist. It returns without recording an error, because
                // there is no blob to record it on.
                caseBlob.setState(StorageItem.PREPARING);
            }
            catch (Exception)
            {
                // trying to run a non existing job
                return;
            }

            string jobRoot = Path.Combine(getJobsRoot(), caseJobId);

            try
            {
                Directory.CreateDirectory(jobRoot);
                processJob(caseBlob, caseJobId, jobRoot);
            }
            catch (Exception e)
            {
                // If setError itself throws, that exception propagates after the finally block
                // runs.
                caseBlob.setError(e);
            }
            finally
            {
                // Runs on both success and failure, so local case data never outlives the job.
                deleteDir(jobRoot);
            }


        }
    }
}
