// Stand-in for OpenOCD (and, run with its arguments, J-Link Commander) driving a J-Link PRO with a
// TRAVEO II 6M target, which are not on this machine: runs the command line on a simulated target.
using OpenOcdStandIn;

if (args.Any(argument => argument.Equals("-CommandFile", StringComparison.OrdinalIgnoreCase)))
    return Commander.Run(args);
try
{
    new OpenOcdSession().Run(args);
    return 0;
}
catch (FailureException failure)
{
    Console.Out.Flush();
    Console.Error.WriteLine("Error: " + failure.Message);
    return 1;
}
