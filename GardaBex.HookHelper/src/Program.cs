using GardaBex.HookHelper;

// Entry point for the hook helper CLI binary.
return HookHelperRunner.Run(args, Console.In, expectedVersion: null);
