/*
 * Parses flag/value argument pairs, letting Storage claim its own connection flags before handling
 * -Dir, -Exec and -Processes here. It then uploads a directory to a named item in the "ofcases"
 * container. Any argument problem prints the error and usage to stderr and returns before
 * uploading.
 */
using System;

using OfCloud;

namespace OfCloudUpload
{
    class Upload
    {
        static void reportError(string errorMessage)
        {
            Console.Error.WriteLine("Error: {0}", errorMessage);
            Console.Error.WriteLine("Usage: OfCloudUpload {0} -Dir [Directory to upload] -Exec [OpenFOAM executable] -Processes [Parallel processes]", Storage.argUsage());
        }

        static void Main(string[] args)
        {
            //  Check Parameter Count
        
            int minAllowablePara = Storage.argCount() + 2;
            // Allows Storage's count plus two to six more entries, that is, one to three extra
            // flag/value pairs; for example, an argCount of 6 accepts 8 to 12 args.
            int maxAllowablePara = Storage.argCount() + 6;
            
            if ((minAllowablePara > args.Length) || (maxAllowablePara < args.Length))
            {
                reportError("Unexpected or missing args");
                return;
            }
            
            //  Extract Parameters

            string account = "";
            string key = "";
            string blobName = "";
            string dirPath = "";
            string exec = "";
            string processes = "";
                         
            for (int i = 0; args.Length > i; i++)
            {
                string argKey = args[i];
                string argKeyLower = argKey.ToLower();
                // Each iteration consumes a flag and its value, so a trailing flag with no value
                // fails the check below.
                i++;

                if (args.Length <= i)
                {
                    reportError(string.Format("Missing value for arg '{0}'", argKey));
                    return;
                }
                
                // Storage gets the first chance at each flag, and only flags it rejects reach the
                // switch. Matching uses the lowercased flag, so flags are case-insensitive, while
                // errors show the original spelling.
                if (!Storage.parseArg(argKeyLower, args[i], ref account, ref key, ref blobName))
                {
                    switch (argKeyLower)
                    {
                        case "-dir":
                            dirPath = args[i];
                            break;
                        case "-exec":
                            exec = args[i];
                            break;
                        case "-processes":
                            processes = args[i];
                            break;
                        default:
                            reportError(string.Format("Unrecognised arg '{0}'", argKey));
                            return;
                    }
                }
            }

            //  Validate Mandatory Parameters

            if ((0 == account.Length) || (0 == key.Length) || (0 == blobName.Length) || (0 == dirPath.Length))
            {
                reportError("Missing one or more required args");
                return;
            }

            //  Report connection info
            Console.WriteLine("Azure Blob Storage Account: {0}", account);

            //  Upload Files
            Console.WriteLine("Upload Start");
            Storage storage = new Storage(account, key, "ofcases");
            StorageItem item = storage.getItem(blobName);
            item.uploadFrom(dirPath);
            // Metadata is set only when -Exec was given; processes is passed as is, even if empty.
            if (0 < exec.Length)
            {
                item.setMeta(exec, processes);
            }

            Console.WriteLine("Upload Complete");
        }
    }
}
