/*
 * Command-line entry point that checks the argument count, reads flag/value pairs through
 * OfCloud.Storage.parseArg plus its own -Dir flag, then fetches one stored item and downloads it
 * into the given directory.
 */
using System;

namespace OfCloudDownload {
    class Download {
        static void reportError(string errorMessage) {
            Console.Error.WriteLine("Error: {0}", errorMessage);
            Console.Error.WriteLine("Usage: OfCloudDownload {0} -Dir [Target directory for download]", OfCloud.Storage.argUsage());
        }
        static void Main(string[] args) {
            // The two extra arguments are -Dir and its value; for example, if argCount() returns
            // 6, exactly 8 arguments are required.
            int expectArgCount = OfCloud.Storage.argCount() + 2;
            if(expectArgCount != args.Length) {
                reportError(string.Format("Expecting {0} args, but found {1}",expectArgCount,args.Length));
                return;
            }
            var accountName = "";
            var accountKey = "";
            var azurePath = "";
            var path = "";
            for(var i=0;args.Length > i;i++) {
                var originalArg = args[i];
                var arg = originalArg.ToLower();
                // Each flag takes the next argument as its value. ++i moves onto that value, so
                // the -dir case reads args[i] as the directory and the loop then skips past it.
                if(!OfCloud.Storage.parseArg(arg,args[++i],ref accountName,ref accountKey,ref azurePath)) {
                    switch(arg) {
                    case "-dir":
                        path = args[i];
                        break;
                    default:
                        reportError(string.Format("Unrecognised arg '{0}'",originalArg));
                        return;
                    }
                }
            }
            Console.WriteLine("Azure Blob Storage Account: {0}", accountName);
            Console.WriteLine("Download Start");
            var storage = new OfCloud.Storage(accountName, accountKey, "ofcases");
            var item = storage.getItem(azurePath);
            item.downloadTo(path);
            // destroy runs only after downloadTo returns.
            item.destroy();
            Console.WriteLine("Download Complete");
        }
    }
}
