/*
 * Passes the process arguments and standard input to the hook runner and returns its exit code.
 */
using GardaBex.HookHelper;

// Every return path in Run yields 0, so the calling agent never sees a failure code.
return HookHelperRunner.Run(args, Console.In);
