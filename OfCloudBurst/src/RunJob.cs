/*
 * Runs an OfCloud job from the command line by reading flag/value argument pairs, letting Storage
 * claim its own flags before the local -mpiexec option is tried. The collected account, key and
 * job path then build a Storage over the "ofcases" container, which a Job rooted at the current
 * directory runs.
 */
using System;
using OfCloud;

namespace OfCloudBurst
{
  class RunJob
  {
    // Reports the command-line usage error and quits
    private static void reportError(string errorMessage)
    {
      Console.Error.WriteLine(String.Format("Error: {0}", errorMessage));
      Console.Error.WriteLine(String.Format("Usage: OfCloudBurst {0} [-mpiexec <mpiexec path>]", OfCloud.Storage.argUsage()));
      Environment.Exit(-1);
    }

    // Main entry point executes the Job
    static void Main(string[] args)
    {
      int requiredArgs = OfCloud.Storage.argCount();
      if (requiredArgs > args.Length) {
        reportError(String.Format("Expecting {0} args, but found {1}", requiredArgs, args.Length));
        return;
      }

      string inputStorageAccount = "";
      string inputStorageKey     = "";
      string jobPath             = "";
      // Used unless -mpiexec overrides it.
      string mpiPath             = "mpiexec";

      string arg, argl;
      for (int i = 0; i < args.Length; i++) {
        arg = args[i];
        // Flags are matched in lower case, so "-MPIEXEC" also works.
        argl = arg.ToLower();
        // Moves i onto the flag's value, so an odd count such as 3 args fails on the third.
        i++;
        if (i >= args.Length) {
          reportError(String.Format("Missing value for arg '{0}'", arg));
          return;
        }
        if (!OfCloud.Storage.parseArg(argl, args[i], ref inputStorageAccount, ref inputStorageKey, ref jobPath)) {
          switch(argl) {
            case "-mpiexec":
              mpiPath = args[i]; break;
            default:
              reportError(String.Format("Unrecognised arg '{0}'", arg)); break;
          }
        }
      }
      Console.WriteLine("Azure Blob Storage Account: {0}", inputStorageAccount);

      Console.WriteLine("Job Start");
      string rootPath = ".";
      var job = new Job(new Storage(inputStorageAccount, inputStorageKey, "ofcases"), rootPath, mpiPath);
      job.run(jobPath);
      Console.WriteLine("Job Complete");
    }
  }
}
