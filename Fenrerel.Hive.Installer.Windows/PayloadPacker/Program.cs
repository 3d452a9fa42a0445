using Fenrerel.Hive.Installer.Windows;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: PayloadPacker <program folder> <payload file> <version>");
    return 1;
}
PayloadArchive.Create(args[0], args[1], args[2]);
Console.WriteLine($"Payload {args[2]} packed from {args[0]} into {args[1]}.");
return 0;
