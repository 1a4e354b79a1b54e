using RiftCS2;

// Usage: dotnet run --project example -- PACKAGE.zip TARGET
using var package = File.OpenRead(args[0]);
try { InstallCore.Install(package, args[1], (percent, name) => Console.WriteLine($"{percent}% {name}")); }
catch (IOException e) { Console.Error.WriteLine(e.Message); return 1; }
return 0;
